/*
 * Queries devices over SNMP v1 on UDP port 161 with a fixed community string. Replies are turned
 * into text of the form 'TYPE: value|'. Get, GetNext and GetWalkOid fetch one value, the next
 * value, or a whole subtree. GetSN and GetMAC try lists of OIDs until one gives a usable answer.
 * Timeouts in these methods become an empty string; other exceptions from Get, GetNext and
 * GetWalkOid reach the caller.
 */
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Net;

namespace PRIVITEC.SNMP.Library
{
    public class SnmpConnector
    {   
        /// <summary>
        /// Default timeout in milliseconds for every query method here.
        /// </summary>
        private const int globalTimeout = 30000;

        /// <summary>
        /// GetMAC tries these in order, and the first reply long enough to contain an address wins.
        /// </summary>
        private static string[] macMIBs =
        {
            "1.3.6.1.2.1.2.2.1.6.1",     // eth1
            "1.3.6.1.2.1.2.2.1.6.2",     // eth2
            "1.3.6.1.2.1.55.1.5.1.8.11", // SNMP Printer
        };

        /// <summary>
        /// GetSN tries these in order until one yields a first value of at least six characters.
        /// </summary>
        private static string[] snMIBs =
        {
            "1.3.6.1.2.1.43.5.1.1.17",
            "1.3.6.1.4.1.1248.1.2.2.2.1.1.2.1.2",
            "1.3.6.1.4.1.367.3.2.1.2.1.4.0" // Ricoh
        };

        public static string Get(string targetIP, string targetMIB, int timeout = globalTimeout)
        {
            string result = "";
            try
            {
                // Messenger.Get returns a list of variables, and only the first is formatted.
                result = ResultFormat(Messenger.Get(VersionCode.V1, new IPEndPoint(IPAddress.Parse(targetIP), 161),
                new OctetString("public"),
                new List<Variable> { new Variable(new ObjectIdentifier(targetMIB)) }, timeout)[0]);
            }catch(Lextm.SharpSnmpLib.Messaging.TimeoutException)
            {
                result = "";
            }

            return result;
        }

        public static string GetNext(string targetIP, string targetMIB, int timeout = globalTimeout)
        {
            string result = "";
            try
            {
                ISnmpMessage response = new GetNextRequestMessage(0, VersionCode.V1, new OctetString("public"), new List<Variable> { new Variable(new ObjectIdentifier(targetMIB)) }).GetResponse(timeout, new IPEndPoint(IPAddress.Parse(targetIP), 161));
                result = ResultFormat(response.Pdu().Variables[0]);
            }catch(Lextm.SharpSnmpLib.Messaging.TimeoutException)
            {
                result = "";
            }
            
            return result;
        }

        public static string GetWalkOid(string targetIP, string targetMIB, int timeout = globalTimeout)
        {
            string result = "";
            try
            {
                List<Variable> list = new List<Variable>();
                // WithinSubtree stops once the walk leaves the given OID. Every variable is
                // formatted and concatenated, e.g. 'STRING: "a"|STRING: "b"|'.
                Messenger.Walk(VersionCode.V1, new IPEndPoint(IPAddress.Parse(targetIP), 161),
              new OctetString("public"), new ObjectIdentifier(targetMIB), list, timeout, WalkMode.WithinSubtree);

                foreach (var item in list)
                {
                    result += ResultFormat(item);
                }
            }catch(Lextm.SharpSnmpLib.Messaging.TimeoutException)
            {
                result = "";
            }

            return result;
        }

        public static string GetSN(string targetIP, int timeout = globalTimeout)
        {
            string result = "";
            foreach(var snMIB in snMIBs)
            {
                try
                {
                    result = GetWalkOid(targetIP, snMIB, timeout);
                }catch(Lextm.SharpSnmpLib.Messaging.TimeoutException)
                {
                    result = "";
                }
                // Only the first '|' entry is checked, and its quotes count toward the length. For
                // example, 'STRING: "AB12"' leaves '"AB12"', which is 6 characters and is
                // accepted. If no OID qualifies, the last OID's result is returned unchanged,
                // possibly empty.
                if(result.Split('|')[0].Replace("STRING: ","").Length >= 6)
                {
                    return result.Split('|')[0];
                }
            }
            return result;
        }

        public static string GetMAC(string targetIP, int timeout = globalTimeout)
        {
            string result = "";
            try
            {
                foreach (var macMIB in macMIBs) {
                    try
                    {
                        // ResultFormatHex formats ToBytes, which holds the encoded value including
                        // its type and length bytes. A six-byte MAC therefore reads like
                        // "04:06:AA:BB:CC:DD:EE:FF".
                        result = ResultFormatHex(Messenger.Get(VersionCode.V1, new IPEndPoint(IPAddress.Parse(targetIP), 161),
                        new OctetString("public"),
                        new List<Variable> { new Variable(new ObjectIdentifier(macMIB)) }, timeout)[0]);
                    }catch
                    {
                        result = "";
                    }
                    // Substring(6, 17) skips the two leading type/length pairs and keeps the six
                    // address pairs. Non-octet-string replies make ResultFormatHex throw, so they
                    // are treated as empty above.
                    if(result.Length > 12)
                    {
                        return result.Substring(6, 17);
                    }
                }
                try
                {
                    string baseMacMIB = "1.3.6.1.2.1.2.2.1.6";
                    // The fallback sends GetNext on the interface physical-address column, which
                    // returns its first row whatever that row's index is.
                    ISnmpMessage response = new GetNextRequestMessage(0, VersionCode.V1, new OctetString("public"), new List<Variable> { new Variable(new ObjectIdentifier(baseMacMIB)) }).GetResponse(timeout, new IPEndPoint(IPAddress.Parse(targetIP), 161));
                    result = ResultFormatHex(response.Pdu().Variables[0]);
                    return result.Substring(6, 17);
                }
                catch  // IF TABLE ValueCheck
                {
                    result = "";
                }
            }catch(Lextm.SharpSnmpLib.Messaging.TimeoutException)
            {
                result = "";
            }
            
            return result;
        }

        /// <summary>
        /// Examples: an OctetString "abc" gives 'STRING: "abc"|', and Integer32 5 gives 'INTEGER:
        /// 5|' without quotes. Counter32 7 keeps its type name and gives 'Counter32: 7|'. Every
        /// other type keeps its type-code name and a quoted, cleaned value.
        /// </summary>
        private static string ResultFormat(Variable var)
        {
            string result = "";
            string dataTypeString = var.Data.TypeCode.ToString();

            switch (dataTypeString.ToUpper())
            {
                case "OCTETSTRING":
                    result += "STRING";
                    break;
                case "INTEGER32":
                    result += "INTEGER";
                    break;
                default:
                    result += dataTypeString;
                    break;
            }

            switch (dataTypeString.ToUpper())
            {
                case "COUNTER32":
                case "INTEGER32":
                    result += ": " + var.Data.ToString() + "|";
                    break;
                default:
                    result += ": \"" + TrimAndRemoveUnapproriateCharacters(var.Data.ToString()) + "\"|";
                    break;
            }

            return result;
        }

        private static string ResultFormatHex(Variable var)
        {
            string result = "";
            // For data that is not an octet string, result stays empty and Substring(0, -1)
            // throws. GetMAC relies on catching that.
            if (var.Data.TypeCode == SnmpType.OctetString)
            {
                foreach (byte b in var.Data.ToBytes())
                {
                    result += b.ToString("X2") + ":";
                }
            }
            return result.Substring(0, result.Length - 1);
        }

        private static string TrimAndRemoveUnapproriateCharacters(string str)
        {
            // Null characters become dots before trimming. A trailing NUL therefore survives as
            // "." instead of being trimmed away.
            return str.Replace('\0', '.').Trim();
        }
    }
}
