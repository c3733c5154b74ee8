using Newtonsoft.Json;
using System.Collections.Generic;

namespace OfficeAddInstaller
{
    /// <summary>
    /// Adds JSON round-tripping to a model. T is meant to be the derived type itself, so FromJson
    /// returns that type. ToJson serializes the runtime object, including the derived class's
    /// properties.
    /// </summary>
    public class JsonOperationModelBase<T>
    {
        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
        /// <summary>
        /// Property names follow the JsonProperty attributes. Keys absent from the json leave
        /// properties at their defaults.
        /// </summary>
        public static T FromJson(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }

    /// <summary>
    /// One add-in entry of the config. Uninstalling uses the dictionary key in AppConfig.Addins as
    /// the add-in id, not Id.
    /// </summary>
    public class VstoAddinBase
    {
        /// <summary>
        /// eg. addinmtg, writermtg, pptmtg, adminmtg
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }
        /// <summary>
        /// eg. word, powerpoint, excel
        /// </summary>
        [JsonProperty("host")]
        public string Host { get; set; }
        /// <summary>
        /// eg. WINWORD.EXE, POWERPNT.EXE, EXCEL.EXE
        /// </summary>
        [JsonProperty("host_image_name")]
        public string[] HostImageNames { get; set; }
        [JsonProperty("vsto_path")]
        public string VstoPath { get; set; }

        /// <summary>
        /// eg. AutoCatalog
        /// </summary>
        [JsonProperty("friendly_name")]
        public Dictionary<string, string> FriendlyName { get; set; }
        /// <summary>
        /// eg. AutoCatalogVSTO
        /// </summary>
        [JsonProperty("description")]
        public Dictionary<string, string> Description { get; set; }

        /// <summary>
        /// see the AddinLoadBehavior
        /// </summary>
        [JsonProperty("load_behavior")]
        public int LoadBehavior { get; set; }
    }

    /// <summary>
    /// Root of the installer config json. Addins maps add-in id to its entry.
    /// </summary>
    public class AppConfig : JsonOperationModelBase<AppConfig>
    {
        /// <summary>
        /// eg. 12.0.50727, 10.0.0.0, 10.0.40219
        /// </summary>
        [JsonProperty("vsto_min_version")]
        public string VstoMinVersion { get; set; }
        /// <summary>
        /// ignore token case
        /// eg. b2ccbb58f94c769f
        /// </summary>
        [JsonProperty("public_key_token")]
        public string PublicKeyToken { get; set; }
        [JsonProperty("public_key")]
        public string PublicKey { get; set; }
        /// <summary>
        /// Download MicrosoftOfficeSystemPrerequisites when installed version less than vsto_min_version. 
        /// </summary>
        [JsonProperty("deps_download_url")]
        public string DepsDownloadUrl { get; set; }
        /// <summary>
        /// see the class `VstoAddinBase`
        /// </summary>
        [JsonProperty("addins")]
        public Dictionary<string, VstoAddinBase> Addins { get; set; }
    }
}
