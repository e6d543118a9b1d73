/*
 * Turns each request from the web view into an input stream chosen by the URI's path.
 * UriToStreamAsync passes the path to GetContent, which checks it against fixed names in order:
 * two script snippets, a wrapper page around the third-party markup, files in the app's local data
 * folder, and otherwise the zip helper. Text sources pass through convertToInputStream, which
 * turns them into UTF-8 in-memory streams. GetContent logs any failure and rethrows it as a
 * generic exception, while the file and conversion helpers log and return null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DraleRel.shared.Models.Storage;
using DraleRel.utils;
using Windows.Storage;
using Windows.Storage.Streams;
using static System.Threading.Tasks.Task;


namespace DraleRel.bridge
{
    /// <summary>
    /// The web view calls UriToStreamAsync once for each resource it loads, including resources
    /// referenced from pages this class serves.
    /// </summary>
    class LocalStreamUriResolver : Windows.Web.IUriToStreamResolver
    {
        private InMemoryZipHelper zipStream;
        private string thirdPartyMraidContent;
        private string zentezaMRAIDMinJSContent;
        protected IDiagnosticLog m_log;
        /// <summary>
        /// Optional; when set it must start with "/relativePath/", since that 14-character prefix
        /// is cut off before lookup: "/relativePath/ads/index.html" becomes "ads/index.html".
        /// </summary>
        protected string m_indexFileLocation;

        public LocalStreamUriResolver(InMemoryZipHelper zipStream, string thridPartyMraidConent, string zentezaMRAIDMinJSContent, string indexFileLocation = null)
        {
            this.m_log = InstanceManager.Environemnt[InstanceManager.GetDefaultNameSpace()].GetLogger<LocalStreamUriResolver>();
            this.zipStream = zipStream;
            this.thirdPartyMraidContent = thridPartyMraidConent;
            this.zentezaMRAIDMinJSContent = zentezaMRAIDMinJSContent;
            this.m_indexFileLocation = indexFileLocation;
        }
        public Windows.Foundation.IAsyncOperation<Windows.Storage.Streams.IInputStream> UriToStreamAsync(Uri uri)
        {
            try
            {
                this.m_log.Info($"Resolver UriToStreamAsync for {uri}");
                if (uri == null)
                {
                    throw new Exception("URI cannot be null");
                }
                // AbsolutePath drops the query and fragment, so "/mraid.js?v=2" still matches
                // "/mraid.js"; escaped characters stay escaped.
                string path = uri.AbsolutePath;
                return this.GetContent(path).AsAsyncOperation<IInputStream>();
            }
            catch (Exception e)
            {
                this.m_log.Exception(e);
                // Only exceptions thrown before the task starts, such as a null uri, end here;
                // failures inside GetContent surface through the returned operation.
                return default(Windows.Foundation.IAsyncOperation<Windows.Storage.Streams.IInputStream>);
            }
            finally
            {
                this.m_log.Info($"Finished Resolver UriToStreamAsync for {uri}");
            }
        }


        private async Task<IInputStream> GetContent(string path)
        {

            try
            {
                this.m_log.Info($"Resolver GetContent for {path}");
                // Exact names are checked before the prefix, so these names never reach the local
                // folder or the zip helper.
                if (path == "/" + "zentezaThirdPartyMraid.html")
                {
                    return await LoadThirdPartyMraidContent();
                }
                if (path == "/" + "zenteza.mraid.min.js")
                {
                    return await LoadMraidMinJS();
                }
                else if (path == "/" + "mraid.js")
                {
                    return await LoadMRAIDJSContent();
                }
                else if (path.StartsWith("/" + "relativePath" + "/"))
                {
                    // "/relativePath/img/a.png" is looked up as "img/a.png" under the local data
                    // folder.
                    return await this.getLocalCachedFile(path.Substring(("/" + "relativePath" + "/").Length));
                }
                else if((path == "/" + "index.html") && (!string.IsNullOrWhiteSpace(this.m_indexFileLocation)))
                {
                    // A location shorter than the prefix makes Substring throw, which surfaces as
                    // "Invalid path".
                    return await this.getLocalCachedFile(this.m_indexFileLocation.Substring(("/" + "relativePath" + "/").Length));
                }
                // The path keeps its leading slash when passed to the zip helper.
                return await zipStream.getFileAsync(path);

            }
            catch (Exception e)
            {
                m_log.Exception(e);
                // The caller sees only this message; the original exception is available only in
                // the log.
                throw new Exception("Invalid path");
            }
            finally
            {
                this.m_log.Info($"Finished Resolver GetContent for {path}");
            }
        }

        private async Task<IInputStream> getLocalCachedFile(string path)
        {
            IInputStream ret;
            try
            {
                this.m_log.Info($"Resolver getLocalCachedFile for {path}");
                // Paths are resolved relative to the app's local data folder through the
                // ms-appdata scheme.
                ZentezaFileHandle fileToGet = await ZentezaFileHandle.GetFileFromApplicationUri(new Uri("ms-appdata:///local/" + path));
                IRandomAccessStream fileStream = (IRandomAccessStream)await fileToGet.GetRandomAccessStreamAsync(FileAccessMode.Read);
                ret = fileStream;
                
            }
            catch(Exception e)
            {
                m_log?.Exception(e);
                // A missing or unreadable file yields a null stream rather than an exception, so
                // GetContent returns null for it.
                return null;
            } finally {
                this.m_log.Info($"Finished Resolver getLocalCachedFile for {path}");
            }
            return ret;
        }


        private async Task<IInputStream> LoadMRAIDJSContent()
        {
            this.m_log.Info($"Resolver LoadMRAIDJSContent");
            // Creates window.zenteza only if it is absent, leaving an existing object as it is.
            string mraidString = "!" +
               "function(n){\'use strict\'" +
                   ";n.zenteza=n.zenteza||{}" +
              "}" +
              "(window);" + " " +
                ";;;";
            return await convertToInputStream(mraidString);
        }
        private async Task<IInputStream> LoadThirdPartyMraidContent()
        {
            this.m_log.Info($"Resolver LoadMRAIDJSContent");
            // The relative script tag is requested back through this resolver and served by
            // LoadMraidMinJS; the third-party markup is inserted verbatim inside the adTemplate
            // div.
            string mraidString = "<!DOCTYPE html>" +
                         "<html>" +
                           "<head>" +
                             "<meta charset='UTF-8'>" +
                             "<meta name='viewport' content='width=device-width, initial-scale=1, user-scalable=no'>" +
                             "<title>Zenteza Third-Party MRAID Template</title>" +
                             "<script src='zenteza.mraid.min.js'></script>" +
                           "</head>" +
                           "<body style='width:100%;margin:0;padding:0;text-align:center;'>" +
                             "<div id='adTemplate'>" +
                               this.thirdPartyMraidContent +
                             "</div>" +
                           "</body>" +
                         "</html>" + "\n";
            return await convertToInputStream(mraidString);
        }
        private async Task<IInputStream> convertToInputStream(string inputString)
        {
            try
            {
                this.m_log.Info($"Resolver convertToInputStream for {inputString}");
                byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(inputString);
                MemoryStream stream = new MemoryStream(inputBytes);
                InMemoryRandomAccessStream s = null;
                // The copy runs on a thread-pool task, and the flush ensures every byte is in the
                // in-memory stream before a reader is taken.
                await Run(() =>
                {
                    s = new InMemoryRandomAccessStream();
                    Stream inStream = s.AsStreamForWrite();
                    stream.CopyTo(inStream);
                    inStream.Flush();
                });
                // The write position ends at the end of the data, so a reader starting at offset 0
                // is needed to read it from the start.
                return s == null ? null : s.GetInputStreamAt(0);
            }
            catch (Exception e)
            {
                m_log?.Exception(e);
                return null;
            }
            finally
            {
                this.m_log.Info($"Finished Resolver convertToInputStream for {inputString}");
            }



        }
        private async Task<IInputStream> LoadMraidMinJS()
        {
            this.m_log.Info($"Resolver LoadMraidMinJS");
            // If the constructor received null here, GetBytes throws, and the catch in
            // convertToInputStream returns null.
            return await convertToInputStream(this.zentezaMRAIDMinJSContent);

        }
    }
}
