/*
 * Shapes for reading JSON with Newtonsoft: a file path paired with input data holding type and
 * hanger names, a download link, two parameter lists and thumbnail data.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Telvino.Update.Plugin.Models
{

    public class WebconfigData
    {
        /// <summary>
        /// No JsonProperty here, so the JSON key is the property name itself.
        /// </summary>
        public string FilePath { get; set; }

        [JsonProperty("inputData")]
        public DataInput InputData { get; set; }
    }

    public class DataInput
    {

        [JsonProperty(PropertyName = "type_name")]
        public string TypeName { get; set; }

        [JsonProperty(PropertyName = "hanger_type")]
        public string hanger_type { get; set; }

        [JsonProperty(PropertyName = "download_url")]
        public string DownloadUrl { get; set; }

        /// <summary>
        /// Each entry is a name and value pair, both strings; a list stays null when its key is
        /// missing from the JSON.
        /// </summary>
        [JsonProperty(PropertyName = "parameters")]
        public List<Param> Parameters { get; set; }

        [JsonProperty(PropertyName = "info_parameters")]
        public List<Param> InfoParameters { get; set; }

        [JsonProperty(PropertyName = "thumbnail_data")]
        public string ThumbnailData { get; set; }
    }

    public class Param
    {

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "value")]
        public string Value { get; set; }
    }

}
