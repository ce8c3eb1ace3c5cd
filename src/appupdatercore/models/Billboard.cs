/*
 * Describes one downloadable billboard package for a build, read from an XML node, and works out
 * where its zip and HTML file live on disk. Each build gets its own folder, keyed by its
 * TemporaryStorageUID, under a per-user application data root, with one subfolder per zip named
 * after the zip.
 */
using System;
using System.IO;
using System.Xml;
using appupdatercore.utility;

namespace appupdatercore.models
{
    public class Billboard
    {
        private readonly BuildIdentifier _build;

        private Billboard(BuildIdentifier build)
        {
            _build = build;
        }

        public string Signature { get; private set; }
        public string Language { get; private set; }
        public string ZipFilename { get; private set; }
        public string ZipUrl { get; private set; }
        public string HtmlFilename { get; private set; }

        public static string DownloadRootFolder
        {
            get
            {
                return string.Format(
                    "{0}\\MelvaTo\\Update\\Billboards\\",
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            }
        }

        public string DownloadFolder
        {
            get
            {
                // For ZipFilename promo.zip this is the root, then the build's GUID, then promo;
                // the zip itself sits in that folder as promo.zip, next to the extracted HTML
                // file.
                return string.Format(
                    "{0}{1}\\{2}",
                    DownloadRootFolder, _build.TemporaryStorageUID,
                    Path.GetFileNameWithoutExtension(ZipFilename));
            }
        }

        public string DownloadZipPath
        {
            get { return DownloadFolder + "\\" + Path.GetFileName(ZipFilename); }
        }

        public string DownloadHtmlPath
        {
            get { return DownloadFolder + "\\" + HtmlFilename; }
        }

        public static Billboard CreateFromXml(
            BuildIdentifier build, XmlNode node, XmlNamespaceManager ns)
        {
            Billboard billboard = new Billboard(build);
            // A missing attributes collection or hash attribute gives an empty signature instead
            // of null.
            billboard.Signature = node.Attributes?["hash"]?.Value ?? "";
            billboard.Language = XmlUtility.GetXmlChildNodeText(node, "lang", ns);
            billboard.ZipFilename = XmlUtility.GetXmlChildNodeText(node, "zipfile_name", ns);
            // The url text and the zip name are joined with no separator, so the url element must
            // already end with one.
            billboard.ZipUrl = XmlUtility.GetXmlChildNodeText(node, "url", ns) +
                               billboard.ZipFilename;
            billboard.HtmlFilename = XmlUtility.GetXmlChildNodeText(node, "html_file_name", ns);

            return billboard;
        }
    }
}
