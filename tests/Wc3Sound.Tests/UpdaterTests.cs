/*
 * Runs the interactive update check against a one-shot local HTTP server and reads the text of the
 * resulting message box. Each case rewrites the settings file so the update URL points at the
 * server, at a dead port, or at nothing, and then answers the box with No.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Wc3Sound.Tests
{
    [Collection("Window")]
    public class UpdaterTests
    {
        /// <summary>
        /// The running assembly version, which the messages quote as the current version.
        /// </summary>
        private static readonly string Running = typeof(Updater).Assembly.GetName().Version.ToString();

        /// <summary>
        /// Binds port 0 so the OS picks a free port, then releases it for the caller to reuse.
        /// </summary>
        private static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static void PointAt(string url)
        {
            War3Fixture.Select();
            // Overwrites the whole settings file, keeping only War3Path and an optional UpdateUrl.
            File.WriteAllText(Settings.FilePath, "War3Path=" + War3Fixture.Dir + (url == null ? "" : "\nUpdateUrl=" + url) + "\n");
        }

        /// 在 127.0.0.1 上发一次清单，再走一遍「检查更新」
        private static string CheckAgainst(string manifest)
        {
            string prefix = "http://127.0.0.1:" + FreePort() + "/";
            using (HttpListener server = new HttpListener())
            {
                server.Prefixes.Add(prefix);
                server.Start();
                // Serves exactly one request; if the listener closes with no request, GetContext
                // throws and the exception is dropped.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        HttpListenerContext c = server.GetContext();
                        byte[] body = Encoding.UTF8.GetBytes(manifest);
                        c.Response.OutputStream.Write(body, 0, body.Length);
                        c.Response.Close();
                    }
                    catch (HttpListenerException) { }   // 没来请求就关了：断言那边会报
                    catch (ObjectDisposedException) { }
                });
                PointAt(prefix + "version.txt");
                return Ui.MessageOf(() => Updater.CheckInteractively(null));
            }
        }

        [Fact]
        public void ServedManifestOffersNewerOrSaysNewest()
        {
            // 9.0.0 is newer than the running version, so the box offers it together with the
            // download link from the manifest's second line.
            string offer = CheckAgainst("9.0.0\r\nhttp://127.0.0.1/download\r\n");
            Assert.Contains("有新版本 9.0.0（当前 " + Running + "）", offer);
            Assert.Contains("http://127.0.0.1/download", offer);
            Assert.Contains("已经是最新版本（" + Running + "）", CheckAgainst(Running + "\n"));
        }

        [Fact]
        public void NoAddressOrNoAnswerIsToldNotThrown()
        {
            PointAt(null);
            Assert.Contains("还没有设置更新地址", Ui.MessageOf(() => Updater.CheckInteractively(null)));
            // A free port with nothing listening makes the request fail, and the failure is
            // reported in the box.
            PointAt("http://127.0.0.1:" + FreePort() + "/version.txt");
            Assert.StartsWith("检查更新失败：", Ui.MessageOf(() => Updater.CheckInteractively(null)));
        }
    }
}
