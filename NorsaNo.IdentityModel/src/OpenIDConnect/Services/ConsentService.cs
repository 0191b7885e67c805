/*
 * Keeps a user's consent list in a single profile field as compressed JSON.
 * RetrieveConsentsFromProfile reads the field named by consentProperty through Tools.GetCaseData
 * and decodes it with Consent.UnzipConsents, which yields null on failure. SaveConsentsToProfile
 * compresses the list with the ZipConsents extension, writes it into the ContextUser property
 * chosen by the code and persists it with SetProfilePropertiesFull. Reads and saves must use the
 * same code for the list to round-trip.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;

using NorsaNo.IdentityModel.OpenIDConnect.Configuration;
using NorsaNo.IdentityModel.OpenIDConnect.Models;
using NorsaNo.IdentityModel.OpenIDConnect.Extensions;

using MFA.WebControls;
using MFA.Utilities;

namespace NorsaNo.IdentityModel.OpenIDConnect.Services
{
    public class ConsentService
    {
		public List<Consent> CurrentConsents { get; set; }

        public List<Consent> RetrieveConsentsFromProfile(string consentProperty, string userId, ContextUser ctxUser = null)
        {

            string userConsentProperty = Tools.GetCaseData(consentProperty, userId, "", true, ctxUser);

            // Unzip the list of consent objects from the profile property
            return Consent.UnzipConsents(userConsentProperty);
        }

        public void SaveConsentsToProfile(List<Consent> consents, string consentProperty, ContextUser ctxUser)
        {

			// An empty list stores an empty string, which clears the field rather than saving a
			// compressed empty array. A null list throws at Count.
			string zippedConsents = string.Empty;

            // Zip the consents list
            if (consents.Count >0)
			    zippedConsents = consents.ZipConsents();

            // Save zipped consents to queried profile property
            switch (consentProperty) {
			// Each code selects one ContextUser field and overwrites its old content; pairs such
			// as 7 and 10 write the same Email field. A code with no case changes no field, yet
			// the profile is still saved.
			case "1":
				ctxUser.FirstName = zippedConsents;
				break;
			case "2":
				ctxUser.LastName = zippedConsents;
				break;
			case "3":
				ctxUser.Phone1 = zippedConsents;
				break;
			case "4":
				ctxUser.Phone2 = zippedConsents;
				break;
			case "5":
				ctxUser.Phone3 = zippedConsents;
				break;
			case "6":
				ctxUser.Phone4 = zippedConsents;
				break;

			case "7":
			case "10":
				ctxUser.Email1 = zippedConsents;
				break;
			case "8":
			case "11":
				ctxUser.Email2 = zippedConsents;
				break;
			case "27":
			case "29":
				ctxUser.Email3 = zippedConsents;
				break;
			case "28":
			case "30":
				ctxUser.Email4 = zippedConsents;
				break;

			case "9":
				ctxUser.AuxID1 = zippedConsents;
				break;
			case "12":
				ctxUser.AuxID2 = zippedConsents;
				break;
			case "13":
				ctxUser.AuxID3 = zippedConsents;
				break;
			case "14":
				ctxUser.AuxID4 = zippedConsents;
				break;
			case "15":
				ctxUser.AuxID5 = zippedConsents;
				break;
			case "16":
				ctxUser.AuxID6 = zippedConsents;
				break;
			case "17":
				ctxUser.AuxID7 = zippedConsents;
				break;
			case "18":
				ctxUser.AuxID8 = zippedConsents;
				break;
			case "19":
				ctxUser.AuxID9 = zippedConsents;
				break;
			case "20":
				ctxUser.AuxID10 = zippedConsents;
				break;
			}

            // And save back to the user's profile
            ctxUser.SetProfilePropertiesFull();

		}

	}
}
