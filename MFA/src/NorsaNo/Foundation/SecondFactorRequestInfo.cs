/*
 * Base record for a second-factor request: its ID, creation time, current status and the reply
 * message.
 */
using System;
using NorsaNo.Foundation.Enumeration;
using NorsaNo.Foundation.Interface;

namespace NorsaNo.Foundation
{
	public class SecondFactorRequestInfo : ISecondFactorRequestInfo
	{
		public Guid Id { get; set; }
	    public DateTime CreatedTime { get; set; }
        public AcceptRequestRequstStatus Status { get; set; }
        public string ReplyMessage { get; set; }
	}
}
