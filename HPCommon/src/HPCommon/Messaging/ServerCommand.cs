/*
 * A command message sent through the command queue, made of a target application name, a command
 * text and string parameters. It is serializable, so remoting passes it by value. ToString and
 * FromXml convert it to and from XML with a targetApp attribute, a Command element and Param
 * name/value pairs.
 */
using System;
using System.IO;
using System.Collections.Specialized;
using System.Text;
using System.Xml;
using System.Runtime.Remoting;
using System.Windows.Forms;

namespace HPCommon.Messaging {
    [Serializable()]
        public class ServerCommand {
            private string _command ;
            public ServerCommand() {
            }

            /// <summary>
            /// NameValueCollection joins the values of a repeated key with commas; for example,
            /// adding a=1 and then a=2 makes Parameters["a"] return "1,2".
            /// </summary>
            private NameValueCollection _parameters = new NameValueCollection();
    
            public string TargetApp {
                get {
                    return _targetApp;
                }
                set {
                    _targetApp = value;
                }
            }
            
            public string Command {
                get {
                    return _command;
                }
                set {
                    _command = value;
                }
            }

            public NameValueCollection Parameters {
                get {
                    return _parameters;
                }
            }
            
            private string _targetApp;

            /// <summary>
            /// Writes UTF-8 XML into memory, rewinds and reads it back as a string; any exception
            /// returns an empty string. A repeated key comes out as one Param whose value is the
            /// comma-joined text.
            /// </summary>
            public override string ToString() {
                string s = string.Empty;
                try {
                    MemoryStream memStream = new MemoryStream();
                    XmlTextWriter writer = new XmlTextWriter(memStream, Encoding.UTF8);
                    StreamReader sr = new StreamReader(memStream);

                    writer.Namespaces = false;
                    writer.WriteStartDocument();
                    writer.WriteStartElement("", "ServerCommand", "");

                    writer.WriteAttributeString("targetApp", TargetApp);

                    writer.WriteStartElement("", "Command", "");
                    writer.WriteString(Command);
                    writer.WriteEndElement();

                    writer.WriteStartElement("", "Parameters", "");
                    foreach (string key in Parameters.Keys) {
                        writer.WriteStartElement("", "Param", "");
                        writer.WriteStartElement("", "Name", "");
                        writer.WriteString(key);
                        writer.WriteEndElement();
                        writer.WriteStartElement("", "Value", "");
                        writer.WriteString(Parameters[key]);
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
            
                    writer.Flush();
                    // Rewinds after flushing so that the reader starts at the XML declaration.
                    memStream.Seek(0, SeekOrigin.Begin);

                    s = sr.ReadToEnd();
                    writer.Close();
                    sr.Close();
                    memStream.Close();
                } catch { }

                return s;
            }

            /// <summary>
            /// Load errors here are not caught. The parsed document is turned back into text and
            /// handled by the string overload.
            /// </summary>
            public static ServerCommand FromXml(Stream xmlStream) {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(xmlStream);
                return ServerCommand.FromXml(doc.InnerXml);
            }

            /// <summary>
            /// Always returns a command, even for bad input: any exception is swallowed and the
            /// fields filled so far are kept. Example: with no targetApp attribute, reading its
            /// Value throws, so an empty command is returned.
            /// </summary>
            public static ServerCommand FromXml(string xmlStr) {
                ServerCommand cmd = new ServerCommand();
                try {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(xmlStr);
                    // The list indexer yields null when no ServerCommand element exists, so the
                    // check below then returns an empty command.
                    XmlElement cmdElement = (XmlElement)doc.GetElementsByTagName("ServerCommand")[0];
                    if (cmdElement != null) {
                        cmd.TargetApp = cmdElement.Attributes["targetApp"].Value;
                        cmd.Command = ((XmlElement)(cmdElement.GetElementsByTagName("Command")[0])).InnerText;

                        XmlNodeList parameters = cmdElement.GetElementsByTagName("Parameters");
                        if (parameters != null && parameters.Count > 0) {
                            // GetElementsByTagName searches all descendants, so Param elements
                            // nested deeper are also picked up.
                            XmlNodeList paramList = ((XmlElement)(parameters[0])).GetElementsByTagName("Param");
                            foreach (XmlNode param in paramList) {
                                // A Param with no children is skipped. A Param lacking Name or
                                // Value throws, which ends parsing with only the parameters added
                                // so far.
                                if (param.HasChildNodes) {
                                    string key = ((XmlElement)param).GetElementsByTagName("Name")[0].InnerText;
                                    string val = ((XmlElement)param).GetElementsByTagName("Value")[0].InnerText;

                                    cmd.Parameters.Add(key, val);
                                }
                            }
                        }

                    }
                } catch  {
                }
            

                return cmd ;
            }
            
        }


}
