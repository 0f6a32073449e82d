// Stand-in for Westwind.Utilities.Configuration: a settings object read from and written to a JSON file.
using System;
using System.IO;
using Newtonsoft.Json;

namespace Westwind.Utilities.Configuration
{
    public abstract class AppConfiguration
    {
        /// <summary>The JSON file that the settings are read from and written to</summary>
        [JsonIgnore]
        public string ConfigurationFile { get; set; }

        [JsonIgnore]
        public string ErrorMessage { get; set; }

        /// <summary>Reads the file over this instance's values; a missing file keeps the defaults.</summary>
        public bool Read()
        {
            ErrorMessage = null;
            try
            {
                if (!File.Exists(ConfigurationFile))
                    return true;
                JsonConvert.PopulateObject(File.ReadAllText(ConfigurationFile), this,
                    new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
                return true;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                return false;
            }
        }

        public bool Write()
        {
            ErrorMessage = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigurationFile)));
                File.WriteAllText(ConfigurationFile, JsonConvert.SerializeObject(this, Formatting.Indented));
                return true;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                return false;
            }
        }
    }
}
