/*
 * Turns a request XML payload into a RequestData by scanning for kServerRow elements whose first
 * attribute is name. The name's value picks the RequestData property, and the row's value
 * attribute supplies its content. Unknown names are ignored and a repeated name overwrites the
 * earlier one. PartitionId is never set here, so callers fill it in.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using Pridavex.Plugins.TelsaTia.Models;

namespace Pridavex.Plugins.TelsaTia
{
    public class Deserializer
    {
        /// <summary>
        /// Any parse error, including a non-integer scriptId or BelnetiaIsInstalled, gives null for
        /// the whole request. Callers that read AgentGuid before their try then fail with a
        /// NullReferenceException; the others return false.
        /// </summary>
        public static RequestData DeserializeToRequestDataObject(string data)
        {
            RequestData reqDataObj;
            try
            {
                // The string is encoded with the platform default encoding and read back from
                // memory by XmlReader.
                var ms = new MemoryStream(Encoding.Default.GetBytes(data));
                XmlReader reader = XmlReader.Create(ms);
                reqDataObj = new RequestData();
                while (reader.Read())
                {
                    // MoveToContent skips whitespace, comments and processing instructions, so the
                    // node-type test sees the next element.
                    reader.MoveToContent();
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        var thisElement = reader.Name;

                        // A row is read only when name is its first attribute. For example,
                        // <kServerRow name="scriptId" value="42"/> sets ScriptId to 42, while a
                        // row listing value before name is skipped.
                        if (thisElement == "kServerRow" && reader.HasAttributes)
                        {
                            reader.MoveToFirstAttribute();
                            thisElement = reader.Name;

                            if (thisElement == "name")
                            {
                                thisElement = reader.Value;
                                // Names match case-sensitively; only the agent id accepts both
                                // agentGuid and AgentGuid.
                                switch (thisElement)
                                {
                                    case "agentGuid":
                                    case "AgentGuid":
                                        // If a row has no value attribute, MoveToAttribute leaves
                                        // the reader on the name attribute. The property then
                                        // receives the name itself, for example AgentGuid set to
                                        // agentGuid.
                                        reader.MoveToAttribute("value");
                                        reqDataObj.AgentGuid = reader.Value;
                                        break;
                                    case "Filename":
                                        reader.MoveToAttribute("value");
                                        reqDataObj.FileName = reader.Value;
                                        break;
                                    case "agentName":
                                        reader.MoveToAttribute("value");
                                        reqDataObj.AgentName = reader.Value;
                                        break;
                                    case "scriptId":
                                        reader.MoveToAttribute("value");
                                        reqDataObj.ScriptId = Int32.Parse(reader.Value);
                                        break;
                                    case "scriptName":
                                        reader.MoveToAttribute("value");
                                        reqDataObj.ScriptName = reader.Value;
                                        break;
                                    // The names differ from the properties here: scriptSummary is
                                    // stored in ScriptResult and uniqueName in
                                    // ScriptResultFileName.
                                    case "scriptSummary":
                                        reader.MoveToAttribute("value");
                                        reqDataObj.ScriptResult = reader.Value;
                                        break;
                                    case "uniqueName":
                                        reader.MoveToAttribute("value");
                                        reqDataObj.ScriptResultFileName = reader.Value;
                                        break;
                                    case "NetworkScheduleId":
                                        reader.MoveToAttribute("value");
                                        reqDataObj.NetworkScheduleId = reader.Value;
                                        break;
                                    case "BelnetiaIsInstalled":
                                        reader.MoveToAttribute("value");
                                        reqDataObj.BelnetiaIsInstalled = Int32.Parse(reader.Value);
                                        break;
                                }
                            }
                        }
                    }
                }

                ms.Close();
                return reqDataObj;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
