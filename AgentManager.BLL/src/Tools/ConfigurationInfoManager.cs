/*
 * Reads and rewrites three XML files in an agent's folder: the application config, service.config
 * and remoting.config. Each Get method loads one file into an XmlDocument, selects nodes by fixed
 * XPath and copies their text into a model. Each Update method loads the same file, changes the
 * matching nodes in memory and saves the whole document back with indented formatting. Every
 * public method catches any exception and logs it after formatting it with
 * ExceptionFormatter.LogException. A failure therefore shows up as a null or partly filled model,
 * a false result, or only a log entry. No state is kept between calls.
 */
using AgentManager.BLL.Models;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Linq;
using System.IO;
using System.Xml;

namespace AgentManager.BLL.Tools
{
    /// <summary>
    /// Classe di utilita per la gestione dei file di configurazione degli Agent
    /// </summary>
    public static class ConfigurationInfoManager
    {
        /// <summary>
        /// These are file names relative to an agent folder, and every method except
        /// GetNodeServiceFile joins one with the folder it receives. SERVICE_CONFIG_FILE is the
        /// only public one. GetNodeServiceFile takes a full path, which a caller can build from it.
        /// </summary>
        private const string APPLICATION_CONFIG_FILE = "Agent.exe.config";
        public const string SERVICE_CONFIG_FILE = "service.config";
        private const string REMOTING_CONFIG_FILE = "remoting.config";

        /// <summary>
        /// Update dei parametri di configurazione dell'exe Agent.exe.config
        /// </summary>
        /// <param name="configPath">path del file Agent.exe.config</param>
        /// <param name="model">modello di configurazione dell'agent</param>
        public static void UpdateNodeConfigurationFile(string configPath, NodeConfigurationFileModel model)
        {
            string fileName = Path.Combine(configPath, APPLICATION_CONFIG_FILE);

            Log.Information($"Update Node Configuration File \"{fileName}\"");

            try
            {
                XmlDocument xmlD = new XmlDocument();
                xmlD.Load(fileName);

                // Selects every setting element of the settings section. A setting without a name
                // attribute makes the switch below throw, and the catch logs the error before
                // anything is saved.
                XmlNodeList nodeList = xmlD.SelectNodes("/configuration/applicationSettings/Velderen.Communications.Properties.Settings/setting");

                foreach(XmlNode node in nodeList)
                {
                    // Names are compared exactly, letter case included. Each of the four matched
                    // settings has its first value child's text replaced by the model property,
                    // and every other setting is written back as it was loaded.
                    switch(node.Attributes["name"].Value)
                    {
                        case "it_velderen_dicom_DirectoryWS_DirectoryWS":
                            UpdateNode(node, model.DirectoryWS);
                            break;
                        case "NodeName":
                            UpdateNode(node, model.NodeName);
                            break;
                        case "DicomServer":
                            UpdateNode(node, model.DicomServer);
                            break;
                        case "DicomEndpoint":
                            UpdateNode(node, model.DicomEndPoint);
                            break;

                    }
                }

                // The file is rewritten only after every node is updated in memory; a null
                // encoding makes XmlTextWriter write UTF-8, and the writer is closed even when the
                // write fails.
                using (XmlTextWriter writer = new XmlTextWriter(fileName, null))
                {
                    writer.Formatting = Formatting.Indented;
                    xmlD.WriteTo(writer);
                    writer.Flush();
                    writer.Close();
                }
            }
            catch(Exception e)
            {
                // Failures are only logged, and the method returns nothing, so a caller cannot
                // tell whether the file changed.
                string errorMessage = ExceptionFormatter.LogException(e, $"Impossible Update Node Configuration File \"{fileName}\"");
                Log.Error(errorMessage);
            }
        }

        /// <summary>
        /// Get dei parametri di confgurazione dell exe Agent.exe.config
        /// </summary>
        /// <param name="configPath">path del file Agent.exe.config</param>
        /// <returns>Model di configurazione dell'Agent</returns>
        public static NodeConfigurationFileModel GetNodeConfigurationFile(string configPath)
        {
            // Stays null when the load or the first query fails. An exception thrown after the
            // model is created returns the model partly filled.
            NodeConfigurationFileModel model = null;

            string fileName = Path.Combine(configPath, APPLICATION_CONFIG_FILE);

            Log.Information($"Get Node Configuration File \"{fileName}\"");

            try
            {
                XmlDocument xmlD = new XmlDocument();
                xmlD.Load(fileName);

                XmlNodeList nodeList = xmlD.SelectNodes("/configuration/applicationSettings/Velderen.Communications.Properties.Settings/setting");

                model = new NodeConfigurationFileModel();
                // Reads the same four settings that UpdateNodeConfigurationFile writes, each from
                // the text of its first value child.
                foreach (XmlNode node in nodeList)
                {
                    switch (node.Attributes["name"].Value)
                    {
                        case "it_velderen_dicom_DirectoryWS_DirectoryWS":
                            model.DirectoryWS = GetNodevalue(node);
                            break;
                        case "NodeName":
                            model.NodeName = GetNodevalue(node);
                            break;
                        case "DicomServer":
                            model.DicomServer = GetNodevalue(node);
                            break;
                        case "DicomEndpoint":
                            model.DicomEndPoint = GetNodevalue(node);
                            break;

                    }
                }

                // aggiunta del parametro custom Velderen.DeleteOldFilesAction.Override, DeleteOldFilesAction_Override_OlderThan_InDays
                // {
                nodeList = xmlD.SelectNodes("/configuration/appSettings/add");

                // Scans appSettings for the override key. If the key is absent, the property keeps
                // the model's initial value.
                foreach (XmlNode node in nodeList)
                {
                    switch (node.Attributes["key"].Value)
                    {
                        case "DeleteOldFilesAction_Override_OlderThan_InDays":
                            // A value that does not parse as int is stored as int.MinValue. That
                            // includes the empty string that
                            // UpdateNodeConfigurationFile_OverrideOlderThan writes when the
                            // override is disabled. A value of "30" is stored as 30.
                            if(int.TryParse(node.Attributes["value"].Value, out int value))
                                model.DeleteOldFilesAction_Override_OlderThan_InDays = int.Parse(node.Attributes["value"].Value);
                            else
                                model.DeleteOldFilesAction_Override_OlderThan_InDays = int.MinValue;
                            break;

                    }
                }
                // }
            }
            catch (Exception e)
            {
                string errorMessage = ExceptionFormatter.LogException(e, $"Impossible Get Node Configuration File \"{fileName}\"");
                Log.Error(errorMessage);
            }

            return model;
        }

        /// <summary>
        /// Aggiunta del parametro custom Velderen.DeleteOldFilesAction.Override, DeleteOldFilesAction_Override_OlderThan_InDays
        /// </summary>
        /// <param name="configPath">path file di configurazione</param>
        /// <param name="isEnabledOverrideOlderThanInDays">override della configurazione OldExceptions indicata dal nextCenter</param>
        /// <param name="olderThanInDays">override della configurazione OldExceptions indicata dal nextCenter</param>
        public static bool UpdateNodeConfigurationFile_OverrideOlderThan(string configPath, bool isEnabledOverrideOlderThanInDays, int olderThanInDays)
        {
            // Returns true only when the file is loaded, updated and saved without an exception,
            // and false otherwise.
            string fileName = Path.Combine(configPath, APPLICATION_CONFIG_FILE);

            Log.Information($"Update Node Configuration File \"{fileName}\" (override OlderThan parameter)");

            try
            {
                // value
                // {
                string value = isEnabledOverrideOlderThanInDays ? olderThanInDays.ToString() : string.Empty;
                // }

                // xml doc load
                // {
                XmlDocument xmlD = new XmlDocument();
                // The value computed above is the text to store. Enabled with 45, it is "45".
                // Disabled, it is the empty string, whatever olderThanInDays holds.
                xmlD.Load(fileName);
                // }

                // node search and update value node (or create value node)
                // {
                var _nodeList = xmlD.SelectNodes("/configuration/appSettings/add");
                bool _isFoundNode = false;
                // SingleOrDefault throws when the key appears more than once. An add element
                // without a key attribute also throws. Both cases end in the catch with a false
                // result, and the file is not saved.
                var _node = _nodeList.Cast<XmlNode>().Where(n => n.Attributes["key"].Value == "DeleteOldFilesAction_Override_OlderThan_InDays").SingleOrDefault();
                _isFoundNode = (_node != null);
                // An existing entry gets its value attribute replaced in place, so the entry keeps
                // its position and any other attributes.
                if (_isFoundNode)
                    _node.Attributes["value"].Value = value;
                // Without an entry, a new add element is appended as the last child of
                // appSettings. If appSettings itself is missing, the append throws and the method
                // returns false.
                if (!_isFoundNode)
                {
                    XmlElement child = xmlD.CreateElement("add");
                    child.SetAttribute("key", "DeleteOldFilesAction_Override_OlderThan_InDays");
                    child.SetAttribute("value", value);

                    XmlNode parent = xmlD.SelectSingleNode("/configuration/appSettings");
                    parent.AppendChild(child);
                }
                // }

                // save xml file
                // {
                using (XmlTextWriter writer = new XmlTextWriter(fileName, null))
                {
                    writer.Formatting = Formatting.Indented;
                    xmlD.WriteTo(writer);
                    writer.Flush();
                    writer.Close();
                }
                // }

                return true;
            }
            catch (Exception e)
            {
                string errorMessage = ExceptionFormatter.LogException(e, $"Impossible Update Node Configuration File \"{fileName}\" (override OlderThan parameter)");
                Log.Error(errorMessage);

                return false;
            }
        }

        /// <summary>
        /// Update le credenziali di connessione del servizio nel File service.config
        /// </summary>
        /// <param name="configPath">path del file service.config</param>
        /// <param name="userName">username per la connessione del servizio nel service.config</param>
        /// <param name="password">password per la connession del servizio nel service.config</param>
        public static bool UpdateNodeServiceFileUsernameAndPassword(string configPath, string userName, string password)
        {
            string fileName = Path.Combine(configPath, SERVICE_CONFIG_FILE);
            // The flag starts as "false" and becomes "true" only when a non-empty password is
            // encrypted. This keeps IsPasswordEncrypted in step with what is actually stored,
            // which GetNodeServiceFile relies on to decide whether to decrypt.
            string isPasswordEncrypted = "false";
            Log.Information($"Update UserName and Password in Node Configuration Service File \"{fileName}\"");

            try
            {
                XmlDocument xmlD = new XmlDocument();
                xmlD.Load(fileName);

                // AccountName, Password and IsPasswordEncrypted must all exist under
                // ServiceAccount. If one is missing, a null node throws, the catch logs it, and
                // false is returned without saving.
                XmlNode nodeUsr = xmlD.SelectSingleNode("/ServiceConfig/ServiceAccount/AccountName");
                nodeUsr.InnerText = userName;

                XmlNode nodePwd = xmlD.SelectSingleNode("/ServiceConfig/ServiceAccount/Password");

                // A null or empty password clears the stored value and leaves the flag "false", so
                // GetNodeServiceFile later returns the empty text as the password.
                if (!string.IsNullOrEmpty(password))
                {
                    nodePwd.InnerText = PasswordManager.Encrypt(password);
                    isPasswordEncrypted = "true";
                }
                else
                    nodePwd.InnerText = string.Empty;

                XmlNode nodeIsEncrypted = xmlD.SelectSingleNode("/ServiceConfig/ServiceAccount/IsPasswordEncrypted");
                nodeIsEncrypted.InnerText = isPasswordEncrypted;

                using (XmlTextWriter writer = new XmlTextWriter(fileName, null))
                {
                    writer.Formatting = Formatting.Indented;
                    xmlD.WriteTo(writer);
                    writer.Flush();
                    writer.Close();
                }

                return true;
            }
            catch (Exception e)
            {
                string errorMessage = ExceptionFormatter.LogException(e, $"Impossible update UserName and Password in Node Configuration Service File \"{fileName}\"");
                Log.Error(errorMessage);
            }

            return false;
        }

        /// <summary>
        /// Update dei parametri di configurazione nel file service.config
        /// </summary>
        /// <param name="configPath">path del file service.config</param>
        /// <param name="model">model di configurazione del service.config</param>
        public static void UpdateNodeServiceFile(string configPath, NodeServiceFileModel model)
        {
            // Writes only the WebServer Port. The account and password are changed through
            // UpdateNodeServiceFileUsernameAndPassword instead.
            string fileName = Path.Combine(configPath, SERVICE_CONFIG_FILE);
            Log.Information($"Update Node Configuration Service File \"{fileName}\"");

            try
            {
                XmlDocument xmlD = new XmlDocument();
                xmlD.Load(fileName);

                // If the Port node is missing, the assignment throws, the catch logs it, and the
                // file is not saved.
                XmlNode node = xmlD.SelectSingleNode("/ServiceConfig/WebServer/Port");
                node.InnerText = model.Port.ToString();

                using (XmlTextWriter writer = new XmlTextWriter(fileName, null))
                {
                    writer.Formatting = Formatting.Indented;
                    xmlD.WriteTo(writer);
                    writer.Flush();
                    writer.Close();
                }
            }
            catch (Exception e)
            {
                string errorMessage = ExceptionFormatter.LogException(e, $"Impossible Update Node Configuration Service File \"{fileName}\"");
                Log.Error(errorMessage);
            }
        }

        /// <summary>
        /// Get dei parametri di confgurazione dell exe service.config
        /// </summary>
        /// <param name="fileName">path completo del file service.config</param>
        /// <returns>Model di configurazione del service</returns>
        public static NodeServiceFileModel GetNodeServiceFile(string fileName)
        {
            // Takes the full path of service.config, not a folder. Stays null if loading fails. A
            // missing node or a non-numeric port after the model is created returns the model
            // partly filled.
            NodeServiceFileModel model = null;

            Log.Information($"Get Node Configuration Service File \"{fileName}\"");

            try
            {
                XmlDocument xmlD = new XmlDocument();
                xmlD.Load(fileName);

                XmlNode node = xmlD.SelectSingleNode("/ServiceConfig/WebServer/Port");

                model = new NodeServiceFileModel();

                // int.Parse throws on empty or non-numeric text, which ends reading before the
                // account fields are filled.
                model.Port = int.Parse(node.InnerText);

                node = xmlD.SelectSingleNode("/ServiceConfig/ServiceAccount/AccountName");

                model.AccountName = node.InnerText;

               
                node = xmlD.SelectSingleNode("/ServiceConfig/ServiceAccount/Password");
                string pwd = node.InnerText;

                node = xmlD.SelectSingleNode("/ServiceConfig/ServiceAccount/IsPasswordEncrypted");

                // The password is decrypted only when the IsPasswordEncrypted node exists and
                // reads "true" in any letter case. A missing flag or any other text returns the
                // stored text unchanged.
                if(node == null || node.InnerText.ToLower() != "true")
                    model.Password = pwd;
                else
                    model.Password = PasswordManager.Decrypt(pwd);

            }
            catch (Exception e)
            {
                string errorMessage = ExceptionFormatter.LogException(e, $"Impossible Get Node Configuration Service File \"{fileName}\"");
                Log.Error(errorMessage);
            }

            return model;
        }

        /// <summary>
        /// Update dei parametri di configurazione nel file remoting.config
        /// </summary>
        /// <param name="configPath">path del file remoting.config</param>
        /// <param name="model">model contenente le informazioni di configurazione del remoting</param>
        public static void UpdateNodeRemotingFile(string configPath, NodeRemotingFileModel model)
        {
            string fileName = Path.Combine(configPath, REMOTING_CONFIG_FILE);
            Log.Information($"Update Node Remoting File \"{fileName}\"");

            try
            {
                XmlDocument xmlD = new XmlDocument();
                xmlD.Load(fileName);

                // Every channel gets the same port, so with two channels and Port 9000 both port
                // attributes become "9000". A channel without a port attribute throws, and nothing
                // is saved.
                var nodeList = xmlD.SelectNodes("/configuration/system.runtime.remoting/application/channels/channel");

                foreach (XmlNode node in nodeList)
                {
                    node.Attributes["port"].Value = model.Port.ToString();
                }

                using (XmlTextWriter writer = new XmlTextWriter(fileName, null))
                {
                    writer.Formatting = Formatting.Indented;
                    xmlD.WriteTo(writer);
                    writer.Flush();
                    writer.Close();
                }
            }
            catch (Exception e)
            {
                string errorMessage = ExceptionFormatter.LogException(e, $"Impossible Update Node Remoting File \"{fileName}\"");
                Log.Error(errorMessage);
            }
        }

        /// <summary>
        /// Get dei parametri di confgurazione nell exe remoting.config
        /// </summary>
        /// <param name="configPath">path del file remoting.config</param>
        /// <returns>Model contenente i paramentri di configurazione del file remoting.config</returns>
        public static NodeRemotingFileModel GetNodeRemotingFile(string configPath)
        {
            NodeRemotingFileModel model = null;

            string fileName = Path.Combine(configPath, REMOTING_CONFIG_FILE);

            Log.Information($"Get Node Remoting File \"{fileName}\"");

            try
            {
                XmlDocument xmlD = new XmlDocument();
                xmlD.Load(fileName);

                var nodeList = xmlD.SelectNodes("/configuration/system.runtime.remoting/application/channels/channel");

                model = new NodeRemotingFileModel();
                // Each channel overwrites Port, so the port of the last channel listed is the one
                // returned. With no channels, the model keeps its initial Port.
                foreach (XmlNode node in nodeList)
                {
                    // A missing or non-numeric port attribute throws, and the catch returns the
                    // model as filled so far.
                    model.Port = int.Parse(node.Attributes["port"].Value);
                }
            }
            catch (Exception e)
            {
                string errorMessage = ExceptionFormatter.LogException(e, $"Impossible Get Node Remoting File \"{fileName}\"");
                Log.Error(errorMessage);
            }

            return model;
        }

        /// <summary>
        /// Update in un xmlnode di un valore
        /// </summary>
        /// <param name="node">node da aggiornare</param>
        /// <param name="newValue">nuovo valore da assegnare al node</param>
        private static void UpdateNode(XmlNode node, string newValue)
        {
            // Writes only the first value child element of the setting. If that child is absent,
            // the callers' catch handles the failure.
            XmlNode nodeValue = node.SelectNodes("value")[0];
            nodeValue.InnerText = newValue;
        }

        /// <summary>
        /// Recupero dell valore nel value node del node
        /// </summary>
        /// <param name="node">xmlnode da gestire</param>
        /// <returns>valure recuperato dal value node</returns>
        private static string GetNodevalue(XmlNode node)
        {
            // Reads only the first value child element, mirroring UpdateNode, so both methods
            // address the same element.
            XmlNode nodeValue = node.SelectNodes("value")[0];
            return nodeValue.InnerText;
        }
    }
}
