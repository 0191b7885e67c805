// Stand-in for the appliance's directory profile provider (AD/LDAP attributes in the product):
// the profile properties of the users in the users file (UsersFile.cs). A property is kept as
// text, or in base64 with binary="true" for properties serialized as Binary. Members the
// appliance does not call are not supported.
using System;
using System.ComponentModel;
using System.Configuration;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Web.Profile;

namespace DirectoryStub
{
    public class DirectoryProfileProvider : ProfileProvider
    {
        private UsersFile _users;

        public override void Initialize(string name, NameValueCollection config)
        {
            base.Initialize(name, config);
            _users = new UsersFile(config["usersFile"] ?? "App_Data/users.xml");
        }

        public override string ApplicationName { get; set; }

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
        {
            var values = new SettingsPropertyValueCollection();
            _users.Use((string)context["UserName"], user =>
            {
                foreach (SettingsProperty property in collection)
                {
                    var value = new SettingsPropertyValue(property);
                    var stored = user == null ? null : UsersFile.Property(user, property.Name);
                    if (stored != null)
                    {
                        if (property.SerializeAs == SettingsSerializeAs.Binary)
                        {
                            using (var stream = new MemoryStream(Convert.FromBase64String(stored)))
                                value.PropertyValue = new BinaryFormatter().Deserialize(stream);
                        }
                        else
                        {
                            value.PropertyValue = TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(stored);
                        }
                        value.IsDirty = false;
                    }
                    else if (property.PropertyType.IsArray)
                    {
                        // A list the user has none of yet is empty.
                        value.PropertyValue = Array.CreateInstance(property.PropertyType.GetElementType(), 0);
                        value.IsDirty = false;
                    }
                    values.Add(value);
                }
                return 0;
            });
            return values;
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
        {
            _users.Use((string)context["UserName"], user => 0, user =>
            {
                foreach (SettingsPropertyValue value in collection)
                {
                    if (!value.IsDirty)
                        continue;
                    var binary = value.Property.SerializeAs == SettingsSerializeAs.Binary;
                    string text;
                    if (binary)
                    {
                        using (var stream = new MemoryStream())
                        {
                            new BinaryFormatter().Serialize(stream, value.PropertyValue);
                            text = Convert.ToBase64String(stream.ToArray());
                        }
                    }
                    else
                    {
                        text = TypeDescriptor.GetConverter(value.Property.PropertyType).ConvertToInvariantString(value.PropertyValue) ?? "";
                    }
                    UsersFile.SetProperty(user, value.Name, text, binary);
                }
                return true;
            });
        }

        #region Not used by the appliance

        public override int DeleteInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate) { throw new NotSupportedException(); }
        public override int DeleteProfiles(string[] usernames) { throw new NotSupportedException(); }
        public override int DeleteProfiles(ProfileInfoCollection profiles) { throw new NotSupportedException(); }
        public override ProfileInfoCollection FindInactiveProfilesByUserName(ProfileAuthenticationOption authenticationOption, string usernameToMatch, DateTime userInactiveSinceDate, int pageIndex, int pageSize, out int totalRecords) { throw new NotSupportedException(); }
        public override ProfileInfoCollection FindProfilesByUserName(ProfileAuthenticationOption authenticationOption, string usernameToMatch, int pageIndex, int pageSize, out int totalRecords) { throw new NotSupportedException(); }
        public override ProfileInfoCollection GetAllInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate, int pageIndex, int pageSize, out int totalRecords) { throw new NotSupportedException(); }
        public override ProfileInfoCollection GetAllProfiles(ProfileAuthenticationOption authenticationOption, int pageIndex, int pageSize, out int totalRecords) { throw new NotSupportedException(); }
        public override int GetNumberOfInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate) { throw new NotSupportedException(); }

        #endregion
    }
}
