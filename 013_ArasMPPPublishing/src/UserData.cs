/*
 * Reads a task's flat JSON object of string values into content, filename and outputFormat. Key
 * matching is case-sensitive, and any key that is absent leaves its property null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Aras.MPP.Publishing
{
    public class UserData
    {
        public static UserData FromJson(string data)
        {
            var userData = new UserData();
            // Values must all be strings or null; a nested object or array makes deserialization
            // throw.
            var dictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(data);
            if (dictionary.ContainsKey("content"))
                userData.Content = dictionary["content"];
            if (dictionary.ContainsKey("filename"))
                userData.FileName = dictionary["filename"];
            if (dictionary.ContainsKey("outputFormat"))
                userData.OutputFormat = dictionary["outputFormat"];
            return userData;
        }

        public string FileName { get; set; }

        public string Content { get; set; }

        public string OutputFormat { get; set; }
    }
}
