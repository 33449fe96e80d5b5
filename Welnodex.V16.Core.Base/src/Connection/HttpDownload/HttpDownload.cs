using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using Welnodex.V16.Core.Base.Xml;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Interfaces.Utils.Logging;

namespace Welnodex.V16.Core.Base.Connection.HttpDownload
{
    /// <summary>
    /// Reads the firmware version lists and downloads firmware files from the firmware server.
    /// The server's address is the application setting "FirmwareServerUrl"; each OEM version has a
    /// folder there with one list per device kind (Timer.xml, Extension.xml, LanGateway.xml,
    /// B10.xml) and the files the lists name ("{number}_{SVNnumber}.zip" beside the list).
    /// </summary>
    public static class HttpDownload
    {
        #region Member fields
        private static readonly HttpClient Client = new HttpClient();
        #endregion

        #region Properties
        /// <summary>
        /// Base address of the firmware server; empty means no server, so every list stays empty.
        /// </summary>
        public static string ServerUrl { get; set; } = ConfigurationManager.AppSettings["FirmwareServerUrl"] ?? string.Empty;
        #endregion

        #region Methods
        public static Task<FirmwareInfos> DownloadTimerFirmwareVersionInfos(OEMVersion version)
        {
            return DownloadFirmwareVersionInfos(version, "Timer");
        }

        public static Task<FirmwareInfos> DownloadExtensionFirmwareVersionInfos(OEMVersion version)
        {
            return DownloadFirmwareVersionInfos(version, "Extension");
        }

        public static Task<FirmwareInfos> DownloadLanGatewayFirmwareVersionInfos(OEMVersion version)
        {
            return DownloadFirmwareVersionInfos(version, "LanGateway");
        }

        public static Task<FirmwareInfos> DownloadB10FirmwareVersionInfos(OEMVersion version)
        {
            return DownloadFirmwareVersionInfos(version, "B10");
        }

        /// <summary>
        /// Saves the file at url into the firmware folder and returns its path, or an empty string
        /// when the download fails.
        /// </summary>
        public static async Task<string> DownloadFile(string url)
        {
            try
            {
                byte[] content = await Client.GetByteArrayAsync(url);
                string filePath = Path.Combine(ApplicationContext.Instance.FileSystem.FirmwareFromWebFilePath, Path.GetFileName(new Uri(url).LocalPath));
                File.WriteAllBytes(filePath, content);
                return filePath;
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(HttpDownload)}->{nameof(DownloadFile)}: {url} {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads "{ServerUrl}/{version}/{kind}.xml": a softwarePartNumber element (attribute number)
        /// holding one version element per firmware (SVNnumber, official_release). A failed read
        /// gives an empty list.
        /// </summary>
        private static async Task<FirmwareInfos> DownloadFirmwareVersionInfos(OEMVersion version, string kind)
        {
            var firmwareInfos = new FirmwareInfos();
            if (string.IsNullOrEmpty(ServerUrl))
            {
                return firmwareInfos;
            }

            string folderUrl = $"{ServerUrl.TrimEnd('/')}/{version}/";
            try
            {
                XElement partNumber = XDocument.Parse(await Client.GetStringAsync(folderUrl + kind + ".xml")).Root;
                string number = partNumber?.Attribute(XmlConsts.FIRMWARE_ATTRIBUTE_PART_NUMBER)?.Value ?? kind;

                firmwareInfos.Versions = partNumber?.Elements(XmlConsts.FIRMWARE_PARAMETER_VERSIONS).Select(x => new FirmwareVersion
                {
                    Number = x.Element(XmlConsts.FIRMWARE_PARAMETER_VERSION)?.Value,
                    LanNumber = x.Element(XmlConsts.FIRMWARE_PARAMETER_VERSION)?.Value,
                    Release = int.TryParse(x.Element(XmlConsts.FIRMWARE_PARAMETER_RELEASE_VERSION)?.Value, out var release) ? release : 0,
                    Url = $"{folderUrl}{number}_{x.Element(XmlConsts.FIRMWARE_PARAMETER_VERSION)?.Value}.zip"
                }).ToList() ?? firmwareInfos.Versions;
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(HttpDownload)}->{nameof(DownloadFirmwareVersionInfos)}: {kind} {ex.Message}");
            }

            return firmwareInfos;
        }
        #endregion
    }
}
