/*
 * Reads update information XML into one entry per matching module, holding its hash and its
 * version packed into a single number. CreateList filters packages and modules by exact attribute
 * match and converts each Version with VersionStringToInt, so versions can then be compared as
 * plain integers.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace DSS.UpdateManagerLibrary
{
    ///<summary>更新情報に載っているモジュール１件の情報</summary>
    public class ModuleInformation
    {
        /// <summary>パッケージ名</summary>
        public string PackageName { get; private set; }
        /// <summary>モジュールのバージョン（VersionStringToInt の値）</summary>
        public ulong ModuleVersion { get; private set; }
        /// <summary>モジュールファイルのMD5ハッシュ値（16進）</summary>
        public string Hash { get; private set; }

        /// <summary>"1.2.3.4" 形式のバージョンを、各16ビットで上位から並べた数値にする（無い部分は 0）</summary>
        public static ulong VersionStringToInt(string version)
        {
            ulong result = 0;
            string[] parts = (version ?? string.Empty).Split('.');
            for (int i = 0; i < 4; i++)
            {
                ushort part = 0;
                if (i < parts.Length)
                {
                    // A part that is not a number or exceeds 65535 leaves part at 0; parts past
                    // the fourth are ignored.
                    UInt16.TryParse(parts[i], out part);
                }
                result = (result << 16) | part;
            }
            return result;
        }

        /// <summary>更新情報から、パッケージ・モジュール・管理種別が一致するモジュールをバージョン毎に取り出す</summary>
        public static List<ModuleInformation> CreateList(XmlDocument doc, string packageName, string moduleName, string managementType, bool remote)
        {
            List<ModuleInformation> list = new List<ModuleInformation>();
            foreach (XmlElement package in doc.SelectNodes("/UpdateInformation/Package"))
            {
                if (package.GetAttribute("Name") != packageName)
                {
                    continue;
                }
                foreach (XmlElement module in package.SelectNodes("Module"))
                {
                    if (module.GetAttribute("Name") == moduleName && module.GetAttribute("ManagementType") == managementType)
                    {
                        ModuleInformation info = new ModuleInformation();
                        info.PackageName = packageName;
                        // A missing Version attribute reads as empty and becomes 0; entries keep
                        // document order and are not sorted.
                        info.ModuleVersion = VersionStringToInt(module.GetAttribute("Version"));
                        info.Hash = module.GetAttribute("Hash");
                        list.Add(info);
                    }
                }
            }
            return list;
        }

        public override string ToString()
        {
            // X16 pads to 16 hex digits, one group of four per version part.
            return string.Format("PackageName = '{0}', ModuleVersion = 0x{1:X16}, Hash = '{2}'", PackageName, ModuleVersion, Hash);
        }
    }
}
