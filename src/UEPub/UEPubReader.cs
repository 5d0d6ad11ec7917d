/*
 * Opens an EPUB from the app's persistent data folder and reads all of it in the constructor.
 * container.xml names the package document; its Dublin Core metadata fills UEPubMetadata fields of
 * the same name by reflection, its manifest maps item ids to paths and supplies the image bytes,
 * and its spine order gives the chapter texts. ReadBytes reads every entry whole into memory, and
 * the archive is closed before the constructor returns, so the public fields are all that remain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Xml;
using UnityEngine;

namespace UEPub
{
    /// <summary>
    /// Reads an EPUB that ResourceController.WriteEpub put in the persistent data path.
    /// </summary>
    public class UEPubReader
    {
        const string DublinCore = "http://purl.org/dc/elements/1.1/";

        public UEPubMetadata metadata = new UEPubMetadata();
        /// <summary>
        /// The XHTML text of each spine item, in reading order.
        /// </summary>
        public List<string> chapters = new List<string>();
        /// <summary>
        /// Image bytes keyed by their path relative to the package document's folder, lower case.
        /// </summary>
        public Dictionary<string, byte[]> textures = new Dictionary<string, byte[]>();

        public UEPubReader(string file)
        {
            // file is appended to "/Epub" with no separator added.
            using (ZipArchive zip = ZipFile.OpenRead(Application.persistentDataPath + "/Epub" + file))
            {
                XmlDocument container = LoadXml(zip, "META-INF/container.xml");
                string packagePath = container.GetElementsByTagName("rootfile")[0].Attributes["full-path"].Value;
                // "OEBPS/content.opf" gives "OEBPS/", which is then prefixed to each manifest
                // href. A package at the archive root has no '/', so LastIndexOf returns -1 and
                // the folder is empty.
                string folder = packagePath.Substring(0, packagePath.LastIndexOf('/') + 1);
                XmlDocument package = LoadXml(zip, packagePath);

                foreach (XmlNode node in package.GetElementsByTagName("metadata")[0].ChildNodes)
                {
                    if (node.NamespaceURI != DublinCore)
                        continue;
                    // The match on the element's local name is case-sensitive, so dc:title fills a
                    // public field named title. Elements with no matching field are skipped.
                    FieldInfo field = typeof(UEPubMetadata).GetField(node.LocalName);
                    if (field == null)
                        continue;
                    // Date text that does not parse is stored as DateTime.MinValue rather than
                    // throwing.
                    if (field.FieldType == typeof(DateTime))
                        field.SetValue(metadata, DateTime.TryParse(node.InnerText.Trim(), out DateTime date) ? date : DateTime.MinValue);
                    else
                        field.SetValue(metadata, node.InnerText.Trim());
                }

                Dictionary<string, string> manifest = new Dictionary<string, string>();
                foreach (XmlElement item in package.GetElementsByTagName("item"))
                {
                    string href = item.GetAttribute("href");
                    manifest[item.GetAttribute("id")] = href;
                    // A later image whose lower-cased href equals an earlier one replaces it.
                    if (item.GetAttribute("media-type").StartsWith("image/"))
                        textures[href.ToLower()] = ReadBytes(zip, folder + href);
                }

                foreach (XmlElement itemref in package.GetElementsByTagName("itemref"))
                    chapters.Add(System.Text.Encoding.UTF8.GetString(ReadBytes(zip, folder + manifest[itemref.GetAttribute("idref")])));
            }
        }

        static byte[] ReadBytes(ZipArchive zip, string path)
        {
            // GetEntry returns null for a path not in the archive, so a missing entry fails here
            // with NullReferenceException.
            using (Stream stream = zip.GetEntry(path).Open())
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        static XmlDocument LoadXml(ZipArchive zip, string path)
        {
            XmlDocument document = new XmlDocument { XmlResolver = null };
            // The leading U+FEFF is trimmed so a byte order mark kept by the decoding doesn't come
            // before the root. With XmlResolver null, external DTDs and entities are not fetched.
            document.LoadXml(System.Text.Encoding.UTF8.GetString(ReadBytes(zip, path)).TrimStart('\uFEFF'));
            return document;
        }
    }
}
