/*
 * Holds the identity of a company and of one appliance: GUIDs and display names for both, plus the
 * appliance's machine name, exposed through IApplianceInformation.
 */
using System;
using NorsaNo.Foundation.Interface;

namespace NorsaNo.Foundation
{
    public class ApplianceInformation : IApplianceInformation
    {
        #region IApplianceInformation Members

        public Guid CompanyGUID { get; set; }

        public string CompanyName { get; set; }

        public Guid ApplianceGUID { get; set; }

        public string ApplianceName { get; set; }

        public string ApplianceMachineName { get; set; }

        #endregion
    }
}
