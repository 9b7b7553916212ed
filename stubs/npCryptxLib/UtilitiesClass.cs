// Stand-in for the npCryptx crypto plugin (npCryptxLib), which can't be had here. It keeps only the
// member that the agent calls. Its list of installed products stands in for the Windows Installer's:
// installed-products.json in the working directory, an array of {ProductCode, ProductName,
// LocalPackage, Version}; no file means nothing is installed.
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace npCryptxLib
{
    public class UtilitiesClass
    {
        /// <summary>
        /// The installed products as a JSON array: all of them for an empty name, else those of that name.
        /// </summary>
        public string GetInstalledInfo(string productName)
        {
            var products = File.Exists("installed-products.json") ? JArray.Parse(File.ReadAllText("installed-products.json")) : new JArray();
            return JsonConvert.SerializeObject(products.Where(p => string.IsNullOrEmpty(productName) || productName == (string)p["ProductName"]));
        }
    }
}
