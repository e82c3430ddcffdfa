/*
 * Plain mutable record of one stored identity list: its hashed id, its last activity time and its
 * list text.
 */
using System;
using Aras.Cryptography;
using Aras.IOME;

namespace Aras.Server.Core.Application.IdentityList
{
	internal class IdentityListInfo
	{
		internal string IdentityListId { get; set; }
       
        internal DateTime LastActivityTime { get; set; }
        
        internal string  IdentityList { get; set; }
	}
}
