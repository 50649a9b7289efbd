/*
 * Runs a one-shot SNMP diagnosis of a single device and prints the outcome as a JSON object on the
 * console. Walk checks the dotted IPv4 text, probes the device with a short SNMP v1 walk through
 * ConnectionCheck, runs a full walk with WalkAndWrite into a timestamped text file, and uploads
 * that file with PostSend. When a stage fails, the JSON carries result false and an err code
 * naming that stage. The upload reads the file the walk just wrote, so the calls must run in this
 * order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using System.Net.NetworkInformation;

namespace PRIVITEC.SNMP.Library
{
    public class DiagnoseWalker
    {
        /// <summary>
        /// Returns nothing and prints exactly one JSON object per call, so callers read the outcome
        /// from standard output. A null address is not guarded and makes the regex check throw.
        /// </summary>
        public static void Walk(string ipAddress)
        {
            JObject walkResult = new JObject();
            if (IsItIPAddress(ipAddress))
            {
                // ConnectionCheck returns an empty string both when the agent returns nothing and
                // when the probe throws, so any non-empty text counts as reachable.
                if (ConnectionCheck(ipAddress) != "")
                {
                    string fileName = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + DateTime.Now.ToString("yyyyMMddHHmmss") + "-" + ipAddress.Replace('.', '-') + ".txt";

                    try
                    {
                        // Exceptions from the SNMP walk or from the file write skip the upload and
                        // reach the outer catch, which adds the exception and its inner exception
                        // as detail and detail2.
                        WalkAndWrite(ipAddress, fileName);

                        // The nested try keeps upload failures out of the outer catch, so they get
                        // their own err code and carry no exception details.
                        try
                        {
                            PostSend("https://diagnose-upload.example/snmpWalkData/upload.php", fileName);
                            walkResult.Add("result", true);
                            Console.WriteLine(walkResult);
                        }
                        catch
                        {
                            walkResult.Add("result", false);
                            walkResult.Add("err", "ERROR_UNABLE_TO_UPLOAD_DATA_TO_WELRATRA_SERVER");
                            Console.WriteLine(walkResult);
                        }

                    }
                    catch (Exception e)
                    {
                        walkResult.Add("result", false);
                        walkResult.Add("err", "ERROR_UNABLE_TO_WALK_DIAGNOSE_TARGET");
                        walkResult.Add("detail",e.ToString());
                        walkResult.Add("detail2", e.InnerException != null ? e.InnerException.ToString() : "");
                        Console.WriteLine(walkResult);
                    }
                }
                else
                {
                    walkResult.Add("result", false);
                    walkResult.Add("err", "ERROR_UNABLE_TO_CONNECT_DIAGNOSE_TARGET");
                    Console.WriteLine(walkResult);                    
                    return;
                }
            }
            else
            {
                walkResult.Add("err", "ERROR_INVALID_DIAGNOSE_TARGET_IP_ADDRESS");
                walkResult.Add("result", false);
                Console.WriteLine(walkResult);

            }
        }

        /// <summary>
        /// Accepts only four dot-separated decimal octets from 0 to 255, allowing leading zeros
        /// such as 010 or 001; hostnames, IPv6 and padded text fail.
        /// </summary>
        internal static bool IsItIPAddress(string ipAddress)
        {
            string pattern = @"^((25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$";

            // 만약 ip address 형식이 맞는 경우
            return Regex.IsMatch(ipAddress, pattern);

        }

        /// <summary>
        /// Formats one variable as "OID (type) value". Integer32 and OctetString are relabeled
        /// INTEGER and STRING, and other types keep their SnmpType name. An octet string that
        /// contains a zero byte or any byte above 126 is shown as upper-case hex with the label
        /// HEX-String, so bytes 0x00 0x1A 0xFF give "00 1A FF". Any other value uses the library's
        /// text form.
        /// </summary>
        internal static string ResultFormatter(Variable var)
        {
            string typeCode = "";
            string dataValue = "";

            switch (var.Data.TypeCode.ToString().ToUpper())
            {
                case "INTEGER32":
                    typeCode = "INTEGER";
                    break;
                case "OCTETSTRING":
                    typeCode = "STRING";
                    break;
                default:
                    typeCode = var.Data.TypeCode.ToString();
                    break;
            }

            // 만약 type이 octet string인 경우
            if (var.Data.TypeCode == SnmpType.OctetString)
            {
                byte[] octetStringsInByte = ((OctetString)var.Data).GetRaw();

                bool isSpecialString = false;

                // Control bytes 1 to 31 do not switch to hex; only 0 and values from 127 up do.
                foreach (byte oneByte in octetStringsInByte)
                {
                    // 특수 문자 혹은 제어문자인 경우
                    if (oneByte == 0 || oneByte > 126)
                    {
                        isSpecialString = true;
                        break;
                    }
                }

                if (isSpecialString)
                {
                    typeCode = "HEX-String";

                    for (int i = 0; i < octetStringsInByte.Length; i++)
                    {
                        dataValue += (octetStringsInByte[i].ToString("X2") + " ");
                    }

                    // 마지막 공분 문자 지우기
                    if (dataValue.Length >= 1)
                    {
                        // Removes the space added after the last byte.
                        dataValue = dataValue.Substring(0, dataValue.Length - 1);
                    }

                }
                else
                {
                    dataValue = var.Data.ToString();
                }
            }
            else
            {
                dataValue = var.Data.ToString();
            }

            return var.Id /* oid */  + " (" + typeCode + ") " + dataValue;
             
        }
        /// <summary>
        /// Walks everything under 1.3 from the SNMP v1 agent on UDP port 161, with community public
        /// and a 600000 ms timeout. All variables are collected in memory before any line is
        /// written. Each line uses the same format as ResultFormatter.
        /// </summary>
        internal static void WalkAndWrite(string ipAddress, string filename = "Result.txt")
        {
            List<Variable> result = new List<Variable>();

            Messenger.Walk(VersionCode.V1, // 버전
            new IPEndPoint(IPAddress.Parse(ipAddress), 161), // 대상 ip address, 포트
            new OctetString("public"), // community string
            new ObjectIdentifier("1.3"), // oid
            result, // 응답 받아온걸 넣어줄 list
            600000, // 타임아웃
            WalkMode.WithinSubtree); // Walk 모드


            foreach (Variable var in result)
            {
                string typeCode = "";
                string dataValue = "";

                switch (var.Data.TypeCode.ToString().ToUpper())
                {
                    case "INTEGER32":
                        typeCode = "INTEGER";
                        break;
                    case "OCTETSTRING":
                        typeCode = "STRING";
                        break;
                    default:
                        typeCode = var.Data.TypeCode.ToString();
                        break;
                }

                // 만약 type이 octet string인 경우
                if (var.Data.TypeCode == SnmpType.OctetString)
                {
                    byte[] octetStringsInByte = ((OctetString)var.Data).GetRaw();

                    bool isSpecialString = false;

                    foreach (byte oneByte in octetStringsInByte)
                    {
                        // 특수 문자 혹은 제어문자인 경우
                        if (oneByte == 0 || oneByte > 126)
                        {
                            isSpecialString = true;
                            break;
                        }
                    }

                    if (isSpecialString)
                    {
                        typeCode = "HEX-String";

                        for (int i = 0; i < octetStringsInByte.Length; i++)
                        {
                            dataValue += (octetStringsInByte[i].ToString("X2") + " ");
                        }

                        // 마지막 공분 문자 지우기
                        if (dataValue.Length >= 1)
                        {
                            dataValue = dataValue.Substring(0, dataValue.Length - 1);
                        }

                    }
                    else
                    {
                        dataValue = var.Data.ToString();
                    }
                }
                else
                {
                    dataValue = var.Data.ToString();
                }


                // AppendAllText creates the file if needed and opens and closes it for each
                // variable, so lines already written stay if a later write fails.
                File.AppendAllText(filename, var.Id.ToString() /* oid */  + " (" + typeCode + ") " + dataValue + Environment.NewLine);
            }
            
        }

        /// <summary>
        /// A 5000 ms walk of a small subtree, using the same port and community as the full walk.
        /// It returns the formatted lines joined with no separator. It returns "" if the agent
        /// answers with nothing or if anything throws, such as a timeout.
        /// </summary>
        internal static string ConnectionCheck(string ipAddress)
        {
            string result = "";
            
            try
            {
                List<Variable> connectionResult = new List<Variable>();

                Messenger.Walk(VersionCode.V1, // 버전
                new IPEndPoint(IPAddress.Parse(ipAddress), 161), // 대상 ip address, 포트
                new OctetString("public"), // community string
                new ObjectIdentifier("1.3.6.1.2.1.1.1"), // oid
                connectionResult, // 응답 받아온걸 넣어줄 list
                5000, // 타임아웃
                WalkMode.WithinSubtree); // Walk 모드

                foreach (Variable var in connectionResult)
                {
                    result += ResultFormatter(var);
                }

                
                
            }
            catch
            {
                result = "";
            }

            return result;
        }

        /// <summary>
        /// UploadFile POSTs the file as a multipart form, and the response bytes are decoded with
        /// the system default code page. Failures propagate as exceptions. Walk ignores the
        /// returned body and only checks that no exception was thrown.
        /// </summary>
        internal static string PostSend(string url, string fileName)
        {
            using (WebClient webClient = new WebClient())
            {
                // UploadFile 은 result 를 byte 배열로 준다
                byte[] resultInBytes = webClient.UploadFile(url, fileName);

                // 반환하기 전, string 값으로 변경해주어야 한다
                return Encoding.Default.GetString(resultInBytes);
            }
        }


    }
}
