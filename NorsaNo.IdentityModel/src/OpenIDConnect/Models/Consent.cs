/*
 * Holds one consent record and restores a list of them from a compressed profile string.
 * UnzipConsents decompresses the string with JZip.UnZip, deserializes the JSON, and returns null
 * after a Debug.Show log on any failure.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

using MFA.Utilities;

namespace NorsaNo.IdentityModel.OpenIDConnect.Models
{
    public class Consent
    {
		public string id { get; set; }
		public List<string> scps { get; set; }
		public string idtid { get; set; }
		public string atid { get; set; }
		public string rtid { get; set; }

		public static List<Consent> UnzipConsents(string compressed)
		{
			try
			{
				return JsonConvert.DeserializeObject<List<Consent>>(JZip.UnZip(compressed));
			}
            catch (Exception ex)
            {
                Debug.Show(string.Format("[Consent].[UnzipConsents]: Exception: {0}", ex));
                return null;
            }
		}
	}
}
