/*
 * Loads a context user and, if the appliance enables it, rewrites its properties through an XSLT
 * stylesheet. String and string-array properties become an XML document; after the transform, each
 * result element is written back into the same-named property of the same user object. With
 * LOG_DEBUG on, the transformed XML is also saved for inspection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using MFA.Utilities;
using MFA.WebControls;
using MFA.WebControls.Interfaces;

namespace NorsaNo.Foundation
{
    public class TransformationEngine
    {
        #region Exposed Methods
        public static IContextUser GetUser(string userId = "")
        {
            IContextUser user = null;
            // An empty userId returns the session's current user, which may be null; the null
            // check below then skips the transformation.
            if (String.IsNullOrEmpty(userId))
                user = (IContextUser)HttpContext.Current.Session["MFACurrentUser"];
            else
            {
                user = new ContextUser();
                // A user that cannot be found, status Undefined, is returned as loaded without
                // transformation.
                if (user.GetUser(userId, true, false) == (int)Enumeration.ContextUserStatus.Undefined)
                    return user;
            }

            if (user != null && NorsaNo.Environment.ApplianceEnvironment.UseTransformationEngine)
                user = ModifyData(user);

            return user;
        }
        #endregion


        #region Methods
        private static IContextUser ModifyData(IContextUser user)
        {

            XDocument xdoc = ContextTransform(user);

            if (Tools.ReadBooleanAppSettings("LOG_DEBUG", false))
            {
                try
                {
                    // File name is the UserID with backslashes, at signs, dots and spaces removed,
                    // so DOMAIN\j.doe becomes DOMAINjdoe.
                    string fileName = user.UserID;
                    fileName = fileName.Replace("\\", "");
                    fileName = fileName.Replace("@", "");
                    fileName = fileName.Replace(".", "");
                    fileName = fileName.Replace(" ", "");
                    xdoc.Save(HttpContext.Current.Server.MapPath("~/postauthdata/" + fileName + ".debugoutput.xml"), SaveOptions.DisableFormatting);
                }
                catch (Exception exp)
                {
                    Logging.LogMsg("Warning: could not save debug xml - " + exp.ToString(), Logging.LOGDEBUG, (int)Logging.LogVerbosity.Basic, 1, "", null, "");
                }
            }
            return FinalUser(user, xdoc);
        }

        private static XDocument ContextTransform(IContextUser user)
        {
            System.Xml.Xsl.XslCompiledTransform xsltTransform = new System.Xml.Xsl.XslCompiledTransform();

            var xslSettings = new System.Xml.Xsl.XsltSettings(enableDocumentFunction: true, enableScript: true);
            // The stylesheet is loaded and compiled on every call.
            xsltTransform.Load(HttpContext.Current.Server.MapPath("~/postauthdata/usersprofiledata.xslt"), xslSettings, null);

            // context user to xElement
            XElement userElement = ContexttoElement(user);
            XElement groupElement = ContexttoGroupElement(user);
            XDocument contextDoc = new XDocument();
            contextDoc.Add(userElement);
            // Input shape: a user root with one child per string property, and a GroupList child
            // holding one element per string-array property, each value in a Value element.
            contextDoc.Root.Add(groupElement);

            // Transform to XDocument
            XDocument document = new XDocument();
            // Disposing the writer flushes it, so the document is complete only after this block.
            using (XmlWriter writer = document.CreateWriter())
            {
                xsltTransform.Transform(contextDoc.CreateReader(), writer);
            }

            return document;
        }

        private static IContextUser FinalUser(IContextUser user, XDocument xdoc)
        {
            foreach (XElement element in xdoc.Root.Elements())
            {
                // Property lookup is by exact, case-sensitive element name; elements with no
                // matching property are ignored, and each match receives the trimmed text.
                PropertyInfo property = user.GetType().GetProperty(element.Name.LocalName);
                if (!property.IsNull()) property.SetValue(user, element.Value.Trim(), null);
                // A grouplist element, in any letter case, sets array properties: a child named
                // after an array property with two Value children holding a and b sets that
                // property to an array of those two trimmed strings.
                if (element.Name.LocalName.ToLower() == "grouplist")
                {
                    foreach (XElement group in element.Elements())
                    {
                        PropertyInfo groupProperty = user.GetType().GetProperty(group.Name.LocalName);
                        if (!groupProperty.IsNull()) groupProperty.SetValue(user, group.Elements("Value").Select((valueElement) => valueElement.Value.Trim()).ToArray(), null);
                    }
                }
            }
            return user;
        }

        private static XElement ContexttoElement(IContextUser user)
        {
            // Only public string properties with a public getter are included; a null value
            // becomes an empty element.
            var values = user.GetType().GetProperties()
                                                .Where(pi => pi.PropertyType == typeof(string) && pi.GetGetMethod() != null)
                                                .Select(pi => new KeyValuePair<string, object>(pi.Name, pi.GetGetMethod().Invoke(user, null)));

            return new XElement("user", values.Select(kvp => new XElement(kvp.Key, kvp.Value)));
        }

        private static XElement ContexttoGroupElement(IContextUser user)
        {
            var values = user.GetType().GetProperties()
                                                .Where(pi => pi.PropertyType == typeof(string[]) && pi.GetGetMethod() != null)
                                                .Select(pi => new KeyValuePair<string, object>(pi.Name, pi.GetGetMethod().Invoke(user, null)));

            return new XElement("GroupList", values.Select(groups => new XElement(groups.Key, ((string[])groups.Value).Select(groupvalue => new XElement("Value", groupvalue)))));

        }
        #endregion
    }
}
