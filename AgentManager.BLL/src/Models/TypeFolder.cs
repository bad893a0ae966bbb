/*
 * Folder kinds for linked folders, written to JSON as names rather than numbers.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace AgentManager.BLL.Models
{
    /// <summary>
    /// The StringEnumConverter writes member names, so renaming a member changes the serialized
    /// text.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    public enum TypeFolder
    {
        //folders IN
        [Obsolete("Use In_Standard")]
        None,
        /// <summary>
        /// Each obsolete member and its replacement share a value. None and In_Standard are 0,
        /// Export and Out_Export are 1, and Notification and Out_Notification are 2.
        /// </summary>
        In_Standard = None,

        //folders OUT
        [Obsolete("Use Out_Export")]
        Export,
        Out_Export = Export,

        [Obsolete("Use Out_Notification")]
        Notification,
        Out_Notification = Notification,

        /// <summary>
        /// Counting continues after 2, so In_NoSdi is 3 and In_Analogici is 9.
        /// </summary>
        In_NoSdi,
        In_PassiveCassettoFiscale,
        In_OrdiniNsoCassettoFiscale,

        In_ErpPack,
        ErpPackConservation,
        ErpPackNotification,
		
        In_Analogici,
    }


}
