/*
 * Holds two process-wide static XML settings stores, an application file and a per-user file, each
 * read from /configuration/appSettings/add elements into a key/value dictionary. Callers first
 * name the files with SetFile and SetUserFile, and the getters then load each file on first use,
 * keeping both the parsed XmlDocument and the dictionary. Update methods change only the
 * dictionaries, and SaveFile or SaveUserFile writes them back into that same document before
 * saving it. The user file can also carry lists of objects as child elements of appSettings;
 * SetUserConfigObjects writes them, reflection reads them back, and the same save persists them.
 * Application state is guarded by _fileLock and user state by _userFileLock.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Globalization;

namespace Telsavia
{
    public class DllConfig
    {
        /// <summary>
        /// SetUserFile sets this to whether the named file exists at that time.
        /// </summary>
        private static bool userFileExists = false;
        private static string configFile = null;
        private static string userConfigFile = null;
        /// <summary>
        /// values and userValues cache the parsed settings; null means not yet loaded, and the
        /// getters use that as the trigger to parse the file.
        /// </summary>
        private static Dictionary<string, String> values = null;
        private static Dictionary<string, String> userValues = null;
        /// <summary>
        /// xml and userXml keep the loaded documents so saves rewrite the original content;
        /// elements the dictionaries do not cover, such as object lists, are kept through a save.
        /// </summary>
        private static XmlDocument xml = null;
        private static XmlDocument userXml = null;

        /// <summary>
        /// Returns a copy taken under the user lock, so callers can enumerate it while other
        /// threads change the live dictionary; it does not load the file and is empty before a
        /// load.
        /// </summary>
        public static IDictionary<string, String> GetUserValues()
        {
            lock (_userFileLock)
                return new Dictionary<string, string>(userValues ?? new Dictionary<string, string>());
        }

        public static string FileName { get { return configFile; } }
        /// <summary>
        /// True once user values have been loaded or set through UpdateUserValue.
        /// </summary>
        public static bool HasUserValues { get { lock (_userFileLock) return userValues != null; } }

        /// <summary>
        /// Reports whether a user config path has been set, regardless of the application file.
        /// </summary>
        public static bool FileInitialized { get { return !String.IsNullOrEmpty(userConfigFile); } }

        /// <summary>
        /// Setup For Reading
        /// </summary>
        /// <param name="strFilename"></param>
        public static void SetFile(string strFilename)
        {
            lock (_fileLock)
            {
                string fn = null;

                // A relative name is resolved against the folder of the executing assembly, not
                // the working directory; for example tasks.config becomes <assembly
                // folder>\tasks.config.
                if (Path.IsPathRooted(strFilename))
                    fn = strFilename;
                else
                    fn = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + strFilename;

                // The check runs before any state changes, so for a missing file the previous path
                // and its cached values stay in place.
                if (!File.Exists(fn))
                    throw new FileNotFoundException("Configuration file " + fn + " does not exist.");

                // Clearing values and xml makes the next read load the new file instead of
                // returning the old cache.
                configFile = fn;

                //clear results
                values = null;
                xml = null;
            }
        }

        /// <summary>
        /// Separate locks let application and user settings be read in parallel; GetUserValue calls
        /// readUserData while already holding _userFileLock, which works because the lock is
        /// reentrant.
        /// </summary>
        private static readonly object _fileLock = new object();
        private static readonly object _userFileLock = new object();

        /// <summary>
        /// Used during Read.
        /// </summary>
        /// <param name="strFilename"></param>
        /// <param name="resetUserValues">when true, clears any previously loaded user values; standalone callers can leave it false
        /// so user values are not loaded twice</param>
        public static void SetUserFile(string strFilename, bool resetUserValues = false)
        {
            lock (_userFileLock)
            {
                // The file need not exist yet; a missing file is later treated as an empty
                // settings document that SaveUserFile can create.
                userFileExists = File.Exists(strFilename);

                userConfigFile = strFilename;

                // Without a reset the cache from an earlier file is kept, so reads after switching
                // paths still return the old values.
                if (resetUserValues)
                {
                    //clear results
                    userValues = null;
                    userXml = null;
                }
            }
        }

        private static void readData()
        {
            lock (_fileLock)
            {
                // Already loaded: later calls, including ones that passed an unlocked null check
                // at the same time, return without parsing again.
                if (values != null)
                    return;

                if (configFile == null)
                    throw new Exception("The Configuration File is not set. Please set it before calling this...");

                // values is assigned only after Load succeeds, so a failure in Load leaves it null
                // and the next call tries again.
                xml = new XmlDocument();
                xml.Load(configFile);

                XmlNodeList nl = xml.SelectNodes("/configuration/appSettings/add");

                values = new Dictionary<string, string>();
                int lineNumber = 0;
                // lineNumber counts add elements from 1, not lines in the file, so an error at
                // position 3 refers to the third add element.
                foreach (XmlNode node in nl)
                {
                    lineNumber++;
                    XmlAttribute keyAttr = node.Attributes["key"];
                    XmlAttribute valAttr = node.Attributes["value"];
                    // Every add element must have both key and value attributes; a single bad
                    // element stops the load with an XmlException.
                    if (keyAttr == null)
                        throw new XmlException($"readData: Key attribute not found in user configuration file (Line Number: {lineNumber}).");
                    if (valAttr == null)
                        throw new XmlException($"readData: Val attribute not found in user configuration file (Line Number: {lineNumber})");
                    if (keyAttr.InnerText == null)
                        throw new XmlException($"readData: Key InnerText attribute not found in user configuration file (Line Number: {lineNumber}).");
                    if (valAttr.InnerText == null)
                        throw new XmlException($"readData: Key InnerText attribute not found in user configuration file (Line Number: {lineNumber}).");
                    // A key that appears again later in the file overwrites the earlier value, so
                    // the last occurrence wins.
                    if (values.ContainsKey(keyAttr.InnerText))
                        values[keyAttr.InnerText] = valAttr.InnerText;
                    else
                        values.Add(keyAttr.InnerText, valAttr.InnerText);
                }
            }
        }


        private static void readUserData()
        {
            lock (_userFileLock)
            {
                if (userConfigFile == null)
                    throw new Exception("The Configuration File is not set. Please set it before calling this...");

                // When the file existed it is parsed once; otherwise an empty dictionary and an
                // empty configuration/appSettings skeleton in userXml are built once.
                if (userFileExists)
                {
                    if (userValues != null)
                        return;

                    userXml = new XmlDocument();
                    // userValues is created before Load, so if the file fails to parse the
                    // dictionary is left empty but non-null and later getters do not retry the
                    // load.
                    userValues = new Dictionary<string, string>();
                    userXml.Load(userConfigFile);

                    XmlNodeList nl = userXml.SelectNodes("/configuration/appSettings/add");
                    int lineNumber = 0;
                    foreach (XmlNode node in nl)
                    {
                        lineNumber++;
                        XmlAttribute keyAttr = node.Attributes["key"];
                        XmlAttribute valAttr = node.Attributes["value"];
                        if (keyAttr == null)
                            throw new XmlException($"readUserData: Key attribute not found in user configuration file (Line Number: {lineNumber}).");
                        if (valAttr == null)
                            throw new XmlException($"readUserData: Val attribute not found in user configuration file (Line Number: {lineNumber})");
                        if (keyAttr.InnerText == null)
                            throw new XmlException($"readUserData: Key InnerText attribute not found in user configuration file (Line Number: {lineNumber}).");
                        if (valAttr.InnerText == null)
                            throw new XmlException($"readUserData: Key InnerText attribute not found in user configuration file (Line Number: {lineNumber}).");
                        // As in readData, the last duplicate key wins.
                        if (userValues.ContainsKey(keyAttr.InnerText))
                            userValues[keyAttr.InnerText] = valAttr.InnerText;
                        else
                            userValues[keyAttr.InnerText] = valAttr.InnerText;
                    }
                }
                else
                {
                    if (userValues == null)
                        userValues = new Dictionary<string, string>();
                    if (userXml == null)
                        initializeUserXml();
                }
            }
        }

        public static string GetValue(string key)
        {
            // The whole lookup runs under _fileLock, so concurrent first calls parse the file only
            // once and no read sees the dictionary while readData fills it or SetFile clears it.
            lock (_fileLock)
            {
                if (values == null)
                    readData();

                // A missing key gives an empty string, which the typed getters below treat as absent.
                if (values.ContainsKey(key))
                    return values[key];

                return String.Empty;
            }
        }

        public static string GetValue(string key, string defaultValue)
        {
            lock (_fileLock)
            {
                if (values == null)
                    readData();

                if (values.ContainsKey(key))
                    return values[key];

                return defaultValue;
            }
        }

        /// <summary>
        /// A missing key gives false; only TRUE or YES, in any case, count as true, so values like
        /// 1 or on read as false.
        /// </summary>
        public static bool GetValueBool(string key)
        {
            string szRes = GetValue(key);
            szRes = szRes.ToUpper();
            return (szRes == "TRUE" || szRes == "YES");
        }

        public static int GetValueInt(string key, int defaultValue)
        {
            string szRes = GetValue(key);
            if (String.IsNullOrEmpty(szRes))
                return defaultValue;

            // Unlike GetValueDouble, a value that is present but not numeric makes Convert.ToInt32
            // throw instead of returning the default.
            return Convert.ToInt32(szRes);
        }

        public static double GetValueDouble(string key, double defaultValue)
        {
            string szRes = GetValue(key);
            if (String.IsNullOrEmpty(szRes))
                return defaultValue;
            double val = -1.0;
            // NumberStyles.Any with the invariant culture accepts a thousands separator, so
            // 1,234.5 reads as 1234.5; text that does not parse gives defaultValue.
            if (double.TryParse(szRes, NumberStyles.Any, CultureInfo.InvariantCulture, out val))
                return val;

            return defaultValue;
        }

        /// <summary>
        /// Same true/false rule as the one-argument overload, but an absent or empty value gives
        /// defaultValue.
        /// </summary>
        public static bool GetValueBool(string key, bool defaultValue)
        {
            string szRes = GetValue(key);
            if (String.IsNullOrEmpty(szRes))
                return defaultValue;
            szRes = szRes.ToUpper();
            return (szRes == "TRUE" || szRes == "YES");
        }
        /// <summary>
        /// Returns value or default for configuration key
        /// </summary>
        /// <param name="key"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static string GetUserValue(string key, string defaultValue)
        {
            // The whole lookup runs under the user lock, so a concurrent SetUserFile reset cannot
            // clear the dictionary between the load and the read.
            lock (_userFileLock)
            {
                if (userValues == null)
                    readUserData();

                if (userValues.ContainsKey(key))
                    return userValues[key];
                else
                {
                    return defaultValue;
                }
            }
        }

        public static void RemoveUserValue(string key)
        {
            lock (_userFileLock)
            {
                // Nothing is loaded yet, so the call does nothing.
                if (userValues == null)
                    return;
                if (userValues.ContainsKey(key))
                {
                    userValues.Remove(key);
                }

                // The element must also be removed from userXml, because SaveUserFile only adds or
                // updates elements for keys still in userValues and would otherwise leave the old
                // entry in the saved file.
                if (userXml != null)
                {
                    XmlNode nd = userXml.SelectSingleNode("/configuration/appSettings/add[@key='" + key + "']");
                    if (nd != null)
                        nd.ParentNode.RemoveChild(nd);
                }
            }

        }
        /// <summary>
        /// Returns value or default for configuration key
        /// </summary>
        /// <param name="key"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static double GetUserValueDouble(string key, double defaultValue)
        {
            // Loads on first use; a missing or unparseable entry gives defaultValue, as in the
            // other typed user getters.
            if (userValues == null)
                readUserData();

            if (userValues.ContainsKey(key))
            {
                double val;
                // Parsed with the invariant culture, the same format the double overload of
                // UpdateUserValue writes, so a value saved as 0.5 reads back as 0.5 under any
                // machine culture.
                if (double.TryParse(userValues[key], NumberStyles.Any, CultureInfo.InvariantCulture, out val))
                    return val;
            }

            return defaultValue;
        }

        /// <summary>
        /// Returns value or default for configuration key
        /// </summary>
        /// <param name="key"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static int GetUserValueInt(string key, int defaultValue)
        {
            if (userValues == null)
                readUserData();

            if (userValues.ContainsKey(key))
            {
                int val;
                // NumberStyles.Any lets 1,000 parse as 1000, while a fractional value such as 2.5
                // fails and gives defaultValue.
                if (int.TryParse(userValues[key], NumberStyles.Any, CultureInfo.InvariantCulture, out val))
                    return val;
            }

            return defaultValue;
        }

        /// <summary>
        /// Returns value or default for configuration key
        /// </summary>
        /// <param name="key"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static DateTime GetUserValueTime(string key, DateTime defaultValue)
        {
            if (userValues == null)
                readUserData();

            if (userValues.ContainsKey(key))
            {
                DateTime dt;
                // Parsed with the invariant culture, and text without a zone offset is taken as
                // local time; a time-only value, which the DateTime overload of UpdateUserValue
                // writes, gets the current date.
                if (DateTime.TryParse(userValues[key], CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out dt))
                    return dt;
            }

            return defaultValue;
        }


        public static bool GetUserValueBool(string key, bool defaultValue)
        {
            if (userValues == null)
                readUserData();

            if (userValues.ContainsKey(key))
            {
                bool val;
                // bool.TryParse already accepts true and false in any case; values such as yes or
                // 1 give defaultValue, unlike the TRUE/YES rule of GetValueBool.
                if (bool.TryParse(userValues[key], out val))
                    return val;
                if (userValues[key].ToUpper() == "TRUE")
                    return true;
                else if (userValues[key].ToUpper() == "FALSE")
                    return false;
            }

            return defaultValue;

        }

        /// <summary>
        /// Returns value or default for configuration key
        /// </summary>
        /// <param name="key"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static string[] GetUserList(string key, string defaultValue)
        {
            if (userValues == null)
                readUserData();

            try
            {
                // This local hides the static values field; it holds either the stored text or the
                // default.
                string values = defaultValue;
                if (userValues.ContainsKey(key))
                    values = userValues[key];
                // With no stored key and a null default the result is null; otherwise the text is
                // split on commas without trimming, so "a, b" gives "a" and " b".
                if (values == null)
                    return null;
                else
                    return values.Split(',');
            }
            catch (Exception)
            {
                return null;
            }
        }


        public static void UpdateValue(string key, string value)
        {
            // Changes go only to the in-memory dictionary, which must already be loaded; SaveFile
            // writes them.
            lock (_fileLock)
            {
                if (values == null)
                    throw new Exception("Please initialize first!");

                if (values.ContainsKey(key))
                    values[key] = value;
                else
                    values.Add(key, value);
            }
        }

        public static void UpdateUserValue(string key, string value)
        {
            // Unlike UpdateValue, this works before any load by loading the user file first, so
            // the change joins the stored settings that a later save keeps.
            lock (_userFileLock)
            {
                if (userValues == null)
                    readUserData();

                if (userValues.ContainsKey(key))
                    userValues[key] = value;
                else
                    userValues.Add(key, value);
            }

        }


        /// <summary>
        ///  update userConfig standard double value
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public static void UpdateUserValue(string key, double value)
        {
            // Invariant text, so GetUserValueDouble reads it back the same under any culture; 2.5
            // is stored as 2.5.
            string val = value.ToString(CultureInfo.InvariantCulture);

            UpdateUserValue(key, val);
        }


        /// <summary>
        /// Update userConfig standard bool value
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public static void UpdateUserValue(string key, bool value)
        {
            // Writes True or False, which bool.TryParse in GetUserValueBool accepts.
            string val = value.ToString(CultureInfo.InvariantCulture);

            UpdateUserValue(key, val);
        }

        public static void UpdateUserValue(string key, DateTime dt)
        {
            // Stores only the time of day, in the current culture's long time format; the date
            // part of dt is not kept.
            string val = dt.ToLongTimeString();

            UpdateUserValue(key, val);
        }

        public static void SaveFile()
        {
            // Needs a prior load, because both values and xml come from readData.
            if (values == null)
                throw new Exception("Please initialize first!");

            foreach (var kvp in values)
            {
                // Only keys that already have an add element are written back; a key added through
                // UpdateValue without a matching element stays in memory but is not saved.
                XmlNode xn = xml.SelectSingleNode("/configuration/appSettings/add[@key='" + kvp.Key + "']");
                if (xn != null)
                    xn.Attributes["value"].InnerText = kvp.Value;
            }

            xml.Save(configFile);
        }

        public static void SaveUserFile()
        {

            if (userValues == null)
                throw new Exception("Please initialize first! UserValues is null!");
            if (userConfigFile == null)
                throw new Exception("Please initialize first - User Config file path not set!");

            XmlElement appSettings = null;
            // With no document yet, a fresh skeleton is built so the save has an appSettings node
            // to fill.
            if (userXml == null)
            {
                userXml = new XmlDocument();
                initializeUserXml();
            }

            appSettings = userXml.SelectSingleNode($"/configuration/appSettings") as XmlElement;

            foreach (var kvp in userValues)
            {
                // Each key is found or appended; elements not named in userValues, such as object
                // lists from SetUserConfigObjects, stay in the document unchanged.
                XmlElement settings = getOrCreateSetting(userXml, appSettings, kvp.Key);
                settings.Attributes["value"].Value = kvp.Value;
            }
            //make sure we've got a spot for this file...
            String configDir = Path.GetDirectoryName(userConfigFile);
            // The user file's folder is created on the first save, so the configured path may
            // point into a directory that does not exist yet.
            if (!Directory.Exists(configDir))
                Directory.CreateDirectory(configDir);

            userXml.Save(userConfigFile);
        }

        private static XmlElement getOrCreateSetting(XmlDocument doc, XmlElement appSettings, string key)
        {

            // Finds the add element for the key through a double-quoted XPath literal; if there is
            // none, it appends a new add with the key and an empty value attribute, which the
            // caller then fills.
            XmlElement setting = doc.SelectSingleNode("/configuration/appSettings/add[@key=\"" + key + "\"]") as XmlElement;
            if (setting == null)
            {
                setting = userXml.CreateElement("add");
                appSettings.AppendChild(setting);

                XmlAttribute keyAttribute = userXml.CreateAttribute("key");
                keyAttribute.InnerText = key;
                setting.Attributes.Append(keyAttribute);

                XmlAttribute valAttribute = userXml.CreateAttribute("value");
                setting.Attributes.Append(valAttribute);
            }
            return setting;
        }




        /// <summary>
        /// Stores configuration objects into user config
        /// Will create an entry in the userconfig for each member in the enumerable
        /// Like where the member of enumerable is a property bag or subclass of configuration object
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="keyname"></param>
        public static void SetUserConfigObjects<T>(string keyname, IEnumerable<T> objects)
        {
            // Only builds elements in userXml; nothing reaches disk until SaveUserFile runs. With
            // no document loaded, readUserData either parses the file or builds an empty skeleton.
            if (userConfigFile == null)
                throw new Exception("Please initialize first - User Config file path not set!");

            if (userXml == null)
                readUserData();  //jump into the same userXml document for later saving and overwriting

            XmlNode settings = userXml.SelectSingleNode("/configuration/appSettings");
            if (settings == null)
                throw new XmlException("Missing the /configuration/appSettings node!");

            //remove all existing objects (of whatever type) with the specified keyname
            var existingSettings = userXml.SelectNodes("/configuration/appSettings/" + keyname);
            // Every existing element with this name is removed first, so the stored list is
            // replaced as a whole rather than merged.
            if (existingSettings != null
                && existingSettings.Count > 0)
            {
                foreach (XmlNode node in existingSettings)
                {
                    node.ParentNode.RemoveChild(node);
                }
            }

            // Only public properties are written, one attribute per property under its name;
            // public fields are not stored.
            PropertyInfo[] properties = typeof(T).GetProperties();

            //write each instance below that, writing the value of each property
            foreach (var obj in objects)
            {
                XmlElement objElement = userXml.CreateElement(keyname);
                settings.AppendChild(objElement);
                foreach (var property in properties)
                {
                    XmlAttribute propertyAttribute = userXml.CreateAttribute(property.Name);
                    object value = property.GetValue(obj, null);

                    //special handling for arrays/list types (specifically, List<string>)
                    if (property.PropertyType.IsArray || property.PropertyType.GetGenericArguments().Length > 0)
                    {
                        // Arrays and generic-typed properties that hold an enumerable are joined
                        // with !!! as the separator, so a List<string> of a and b becomes a!!!b; a
                        // string property is neither an array nor generic, so it is written whole.
                        if (value is System.Collections.IEnumerable)
                        {
                            var enumerable = value as System.Collections.IEnumerable;

                            var strings = new List<string>();
                            foreach (object obj2 in enumerable)
                                strings.Add(obj2.ToString());
                            value = String.Join("!!!", strings);
                        }
                    }

                    propertyAttribute.Value = value == null ? null : value.ToString();
                    objElement.Attributes.Append(propertyAttribute);
                }

            }

        }



        /// <summary>
        /// Returns a List of property bags for the specified configuration keyName
        /// For example:
        /// <appSettings> [optional]
        /// <FileTimingInfo>
        /// Used in Revit FamilyTimer settings, with FileTimingInfo
        /// having properties to match attribute data within the config
        /// returns null if not found
        /// throws error on missing required config
        /// unlike GetConfigObjects, uses the Task userConfig file, rather than general purpose external config file
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="keyName"></param>
        /// <returns></returns>
        public static List<T> GetUserConfigObjects<T>(string keyName, bool throwOnMissing)
        {
            // Turns each element named keyName directly under appSettings in the user document
            // into a new T; T needs a public parameterless constructor for
            // Activator.CreateInstance.
            if (userConfigFile == null)
                throw new Exception("Please initialize first - User Config file path not set!");

            if (userXml == null)
                readUserData();  //jump into the same userXml document for later saving and overwriting

            FieldInfo[] fields = typeof(T).GetFields();
            PropertyInfo[] properties = typeof(T).GetProperties();

            XmlNodeList list = userXml.SelectNodes("/configuration/appSettings/" + keyName);
            // With a loaded document, SelectNodes gives an empty list when nothing matches, so
            // throwOnMissing only has an effect if it returns null.
            if (list == null)
            {
                if (throwOnMissing)
                    throw new Exception("Configuration Information for " + keyName + " not found!");
                else
                    return null;
            }

            List<T> configObjects = new List<T>();

            for (int i = 0; i < list.Count; i++)
            {
                var newObject = Activator.CreateInstance(typeof(T));
                var tObject = (T)newObject;
                configObjects.Add(tObject);
                //add an instance of the object

                foreach (XmlAttribute attr in list[i].Attributes)
                {
                    //set the field
                    foreach (FieldInfo f in fields)
                    {
                        // Attribute names match member names without regard to case; any matching
                        // public field is set to the raw attribute text, so a field of another
                        // type makes SetValue throw.
                        if (f.Name.ToUpper() == attr.Name.ToUpper())
                        {
                            f.SetValue(newObject, attr.InnerText);
                        }
                    }

                    //set the property
                    foreach (PropertyInfo p in properties)
                    {
                        if (p.Name.ToUpper() == attr.Name.ToUpper())
                        {
                            // Only string, int, double, float, bool and List<string> properties
                            // are filled; properties of other types with a matching name keep
                            // their default.
                            if (p.PropertyType == typeof(string))
                            {
                                p.SetValue(newObject, attr.InnerText, null);
                            }

                            if (p.PropertyType == typeof(int))
                            {
                                int val = -1;
                                // Numbers that fail to parse, which here uses the current culture,
                                // leave the property unchanged.
                                if (int.TryParse(attr.InnerText, out val))
                                    p.SetValue(newObject, val, null);
                            }

                            if (p.PropertyType == typeof(double))
                            {
                                double dVal = -1.0;
                                if (double.TryParse(attr.InnerText, out dVal))
                                    p.SetValue(newObject, dVal, null);
                            }

                            if (p.PropertyType == typeof(float))
                            {
                                float fVal = -1f;
                                if (float.TryParse(attr.InnerText, out fVal))
                                    p.SetValue(newObject, fVal, null);
                            }

                            if (p.PropertyType == typeof(bool))
                            {
                                string szVal = attr.InnerText.ToUpper();
                                // Both comparisons test for TRUE, so any other text, including
                                // YES, sets the property to false.
                                bool bVal = (szVal == "TRUE" || szVal == true.ToString().ToUpper());
                                p.SetValue(newObject, bVal, null);
                            }

                            if (p.PropertyType == typeof(List<string>))
                            {
                                string items = attr.InnerText;
                                if (!string.IsNullOrEmpty(items))
                                {
                                    // Splits the !!!-joined text written by SetUserConfigObjects
                                    // and drops empty items; an empty attribute leaves the list
                                    // property as constructed.
                                    var itemsList = items.Split(new string[] { "!!!" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                                    p.SetValue(newObject, itemsList, null);
                                }
                            }
                        }
                    }
                }
            }

            return configObjects;

        }


        /// <summary>
        /// returns a List of property bags for the specified configuration keyName
        /// For example:
        /// <appSettings>
        /// 	<MssqlServer database="SampleDb" group="groupA"
        /// 	    instance="dbserver1.example,1433"/>
        /// 	<AccessDatabase database="\\fileserver.example\share\data.mdb"
        /// 	    group="groupB"/>
        /// </appSettings>
        /// Each element's attributes are matched by name to the fields and properties of T
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="keyName"></param>
        /// <returns></returns>
        public static List<T> GetConfigObjects<T>(string keyName, string appSettingsName = "appSettings")
        {
            // Works like GetUserConfigObjects but over the application document; it also parses
            // enum properties and does not handle List<string>.
            if (xml == null)
                readData();

            FieldInfo[] fields = typeof(T).GetFields();
            PropertyInfo[] properties = typeof(T).GetProperties();

            string appKeyPrefix = string.Format("/configuration/{0}/", appSettingsName);

            // The XPath is relative to the document, so this finds the root configuration element;
            // a file with any other root is rejected.
            var configuration = xml.SelectSingleNode("configuration");
            if (configuration == null)
                throw new Exception("Configuration Information for " + keyName + " not found!");
            // If the named section is missing, the lookup falls back to appSettings; for example
            // appSettingsName dbSettings without such a section reads
            // /configuration/appSettings/keyName.
            if (configuration.SelectSingleNode(appSettingsName) == null)
                appKeyPrefix = string.Format("/configuration/{0}/", "appSettings");

            XmlNodeList list = xml.SelectNodes(appKeyPrefix + keyName);
            if (list == null)
                throw new Exception("Configuration Information for " + keyName + " not found!");

            List<T> configObjects = new List<T>();

            for (int i = 0; i < list.Count; i++)
            {
                var newObject = Activator.CreateInstance(typeof(T));
                var tObject = (T)newObject;
                configObjects.Add(tObject);
                //add an instance of the object

                foreach (XmlAttribute attr in list[i].Attributes)
                {
                    //set the field
                    foreach (FieldInfo f in fields)
                    {
                        if (f.Name.ToUpper() == attr.Name.ToUpper())
                        {
                            f.SetValue(newObject, attr.InnerText);
                        }
                    }

                    //set the property
                    foreach (PropertyInfo p in properties)
                    {
                        if (p.Name.ToUpper() == attr.Name.ToUpper())
                        {
                            if (p.PropertyType == typeof(string))
                            {
                                p.SetValue(newObject, attr.InnerText, null);
                            }

                            if (p.PropertyType == typeof(int))
                            {
                                int val = -1;
                                if (int.TryParse(attr.InnerText, out val))
                                    p.SetValue(newObject, val, null);
                            }

                            if (p.PropertyType == typeof(double))
                            {
                                double dVal = -1.0;
                                if (double.TryParse(attr.InnerText, out dVal))
                                    p.SetValue(newObject, dVal, null);
                            }

                            if (p.PropertyType == typeof(float))
                            {
                                float fVal = -1f;
                                if (float.TryParse(attr.InnerText, out fVal))
                                    p.SetValue(newObject, fVal, null);
                            }

                            if (p.PropertyType == typeof(bool))
                            {
                                string szVal = attr.InnerText.ToUpper();
                                bool bVal = (szVal == "TRUE" || szVal == true.ToString().ToUpper());
                                p.SetValue(newObject, bVal, null);
                            }

                            if (p.PropertyType.IsEnum)
                            {
                                //Parse the enum by name
                                //      To allow setting by text in the config file.
                                string szVal = attr.InnerText;
                                // Enum values are matched by name without regard to case; a name
                                // that is not a member makes Enum.Parse throw and stops the whole
                                // read.
                                var val = Enum.Parse(p.PropertyType, szVal, true);

                                p.SetValue(newObject, val, null);
                            }
                        }
                    }
                }
            }

            return configObjects;
        }



        /// <summary>
        /// Builds a configuration root with an empty appSettings child, the shape the getters and
        /// getOrCreateSetting expect; it appends to whatever userXml already holds.
        /// </summary>
        private static void initializeUserXml()
        {
            //settings are serialized as:
            //<configuration>
            // <appSettings>
            //  <add key="" value="" />
            if (userXml == null)
                userXml = new XmlDocument();
            XmlElement configuration = userXml.CreateElement("configuration");
            userXml.AppendChild(configuration);
            XmlElement appSettings = userXml.CreateElement("appSettings");
            configuration.AppendChild(appSettings);
        }
    }
}
