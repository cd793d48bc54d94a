/*
 * Runs a local WebSocket service on a plain and a TLS port that lets connected clients invoke
 * functions of EcmFunctions. A single shared instance, created through getInstance, reads the
 * host, the ports and the extension and origin lists from the application settings into static
 * fields. The static Is* checks read those fields, so they depend on that instance having been
 * built first. Each incoming message is parsed by Packet and checked against the allowed origins.
 * It is then answered either as a CONNECT handshake or as a FUNC call on the EcmFunctions object
 * kept per connection in socketExtraInfos, and the result or error goes back as a Packet string.
 */
using DrataNor.ExECM.ecm;
using Fleck2;
using Fleck2.Interfaces;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace DrataNor.ExECM
{
    /// <summary>
    /// 싱클톤 클래스 - instance를 통해 접근
    /// </summary>
    /// 
    public class Main
    {
        // constants
        public static string SERVER_HOST = "127.0.0.1";
        public static int SERVER_PORT_HTTP = 18181;
        public static int SERVER_PORT_HTTPS = 18281;
        public static readonly int SERVER_INIT = 0;
        public static readonly int SERVER_START = 1;
        public static readonly int SERVER_STOP = 2;
        public static String ASSEMBLY_VERSION = null;


        /// <summary>
        /// 제한된 확장자
        /// </summary>
        private static String _RESTRICTED_EXTENSIONS_FINDSTRING = null;

        /// <summary>
        /// 강제 다운로드 확장자
        /// </summary>
        private static String _DOWNLOAD_EXTENSIONS_FINDSTRING = null;

        /// <summary>
        /// 허용된 웹 페이지 Origin
        /// </summary>
        private static String _ALLOWED_ORIGINS_FINDSTRING = null;




        // member variables
        private static object syncObject = new object();
        /// <summary>
        /// Set once by getInstance and returned unchanged by every later call.
        /// </summary>
        private static Main instance;
        private Form form;


        public Form mainForm
        {
            get
            {
                return form;
            }
        }

        private int stateNonSSL = SERVER_INIT;
        private int stateSSL = SERVER_INIT;

        /// <summary>
        /// Kept so stopServer can dispose them; each stays null if that server was never started,
        /// and is set to null if its start failed.
        /// </summary>
        private WebSocketServer socketServerNonSSL;
        private WebSocketServer socketServerSSL;

        /// <summary>
        /// Attached only to the wss server in startWebSocket; the plain server never uses it.
        /// </summary>
        private X509Certificate2 sslCert;

        /// <summary>
        /// Overwrites the static host, port and find-string fields from the settings. int.Parse
        /// throws when port.http or port.https is missing or non-numeric, so construction fails
        /// without those keys. Each list is lowercased and wrapped in commas, so "Zip,P7S" becomes
        /// ",zip,p7s," and a lookup of ",ext," matches whole entries only. A missing restricted
        /// list becomes "" and matches nothing. A missing download list falls back to zip, p7s and
        /// p7e. A missing origin list becomes ",,", which no non-empty origin matches.
        /// </summary>
        protected Main(Form form , X509Certificate2 sslCert)
        {
            Logger.Debug("Create Instance : InnoFileTrans");

            SERVER_HOST = ConfigurationManager.AppSettings["host"];
            SERVER_PORT_HTTP = int.Parse(ConfigurationManager.AppSettings["port.http"]);
            SERVER_PORT_HTTPS = int.Parse(ConfigurationManager.AppSettings["port.https"]);

            // 제한된 확장자
            _RESTRICTED_EXTENSIONS_FINDSTRING = ConfigurationManager.AppSettings["extra.restricted_extensions"];
            if (_RESTRICTED_EXTENSIONS_FINDSTRING == null)
                _RESTRICTED_EXTENSIONS_FINDSTRING = "";
            else
                _RESTRICTED_EXTENSIONS_FINDSTRING = "," + _RESTRICTED_EXTENSIONS_FINDSTRING.ToLower() + ",";

            // 다운로드 확장자
            _DOWNLOAD_EXTENSIONS_FINDSTRING = ConfigurationManager.AppSettings["extra.download_extensions"];
            if (_DOWNLOAD_EXTENSIONS_FINDSTRING == null)
                _DOWNLOAD_EXTENSIONS_FINDSTRING = ",zip,p7s,p7e,";
            else
                _DOWNLOAD_EXTENSIONS_FINDSTRING = "," + _DOWNLOAD_EXTENSIONS_FINDSTRING.ToLower() + ",";

            // 허용된 Origin
            _ALLOWED_ORIGINS_FINDSTRING = "," + (ConfigurationManager.AppSettings["extra.allowed_origins"] ?? "").ToLower() + ",";

            // assembly version
            ASSEMBLY_VERSION = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            Logger.Debug("version:" + ASSEMBLY_VERSION);

            this.form = form;
            this.sslCert = sslCert;
        }

        /// <summary>
        /// Main
        /// </summary>
        /// <param name="form"></param>
        /// <returns></returns>
        public static Main getInstance(Form form, X509Certificate2 sslCert)
        {
            // The outer test skips the lock once the instance exists, and the inner test stops two
            // threads that both passed the outer one from building two instances. Arguments of
            // every call after the first are ignored.
            if (instance == null)
            {
                lock (syncObject)
                {
                    if (instance == null)
                    {
                        instance = new Main(form, sslCert);
                    }
                }
            }

            return instance;
        }

        /// <summary>
        /// 제한된 확장자 인지 체크
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static Boolean IsRestrictedExtension(String fileName)
        {
            // The extension is the text after the last dot, so "report.Tar.GZ" is checked as
            // ",gz,". Names without a dot, or ending in one, give an empty extension and are never
            // restricted. A null fileName throws.
            int sepPos = fileName.LastIndexOf('.');
            string ext = sepPos < 0 ? "" : fileName.Substring(sepPos + 1);
            if (ext == null || ext.Length < 1)
                return false;

            return (_RESTRICTED_EXTENSIONS_FINDSTRING.IndexOf("," + ext.ToLower() + ",") >= 0);
        }

        /// <summary>
        /// 강제 다운로드 확장자 인지 체크
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static Boolean IsDownloadExtension(String fileName)
        {
            // Same extension rule as IsRestrictedExtension; with the default list, "a.ZIP" gives
            // ",zip,", which is found in ",zip,p7s,p7e,", so the result is true.
            int sepPos = fileName.LastIndexOf('.');
            string ext = sepPos < 0 ? "" : fileName.Substring(sepPos + 1);
            if (ext == null || ext.Length < 1)
                return false;

            return (_DOWNLOAD_EXTENSIONS_FINDSTRING.IndexOf("," + ext.ToLower() + ",") >= 0);
        }

        /// <summary>
        /// 허용된 Origin 인지 체크 - Origin 이 없으면 웹 페이지가 아님
        /// </summary>
        /// <param name="origin"></param>
        /// <returns></returns>
        public static Boolean IsAllowedOrigin(String origin)
        {
            // A null or empty Origin is accepted without consulting the list. Otherwise the whole
            // lowercased origin, including scheme and port, must equal one comma-separated entry
            // exactly.
            if (origin == null || origin.Length < 1)
                return true;

            return (_ALLOWED_ORIGINS_FINDSTRING.IndexOf("," + origin.ToLower() + ",") >= 0);
        }

        /// <summary>
        /// Socket Server 처리
        /// </summary>
        /// <param name="isSSL"></param>
        public WebSocketServer startServer(Boolean isSSL)
        {
            Logger.Debug("Server Init " + (isSSL ? "SSL" : "NONSSL"));

            if (isSSL)
            {
                // This changes the process-wide ServicePointManager protocol set, so it affects
                // every other connection the process makes through it, not only this server.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls
                    | System.Net.SecurityProtocolType.Tls11
                    | System.Net.SecurityProtocolType.Tls12;
            }

            // Both ports always come from port.https and port.http, because the constructor
            // replaces the initial values.
            int port = isSSL ? SERVER_PORT_HTTPS : SERVER_PORT_HTTP;

            // The new server, or null when startWebSocket failed, is stored for stopServer and
            // also returned.
            if (isSSL)
                return socketServerSSL = startWebSocket(port, isSSL);
            return socketServerNonSSL = startWebSocket(port, isSSL);
        }



        /// <summary>
        /// Disposes whichever of the two servers exists. Per-connection entries in socketExtraInfos
        /// are removed only by each socket's close handler.
        /// </summary>
        public void stopServer()
        {
            if (socketServerSSL != null)
            {
                socketServerSSL.Dispose();
            }
            if (socketServerNonSSL != null)
            {
                socketServerNonSSL.Dispose();
            }
        }

        /// <summary>
        /// Holds a property bag for each connection, keyed by the Fleck connection; the code stores
        /// only the "ecmFunctions" entry. Every access locks the dictionary itself, because
        /// handlers of different connections may run at the same time.
        /// </summary>
        private Dictionary<IWebSocketConnection, Dictionary<String, Object>> socketExtraInfos = new Dictionary<IWebSocketConnection, Dictionary<string, object>>();

        /// <summary>
        /// Creates the connection's bag and its EcmFunctions lazily on first use, so CONNECT and
        /// later FUNC messages on one socket share the same object and any base URL set through
        /// CONNECT.
        /// </summary>
        private EcmFunctions getEcmFunctions(IWebSocketConnection socket)
        {
            lock (socketExtraInfos)
            {
                if (!socketExtraInfos.ContainsKey(socket))
                {
                    socketExtraInfos[socket] = new Dictionary<String, Object>();
                }
                if (!socketExtraInfos[socket].ContainsKey("ecmFunctions"))
                {
                    socketExtraInfos[socket]["ecmFunctions"] = new EcmFunctions(socket, this.form);
                }
                return (EcmFunctions)socketExtraInfos[socket]["ecmFunctions"];
            }
        }



        /// <summary>
        /// Socket
        /// </summary>
        private WebSocketServer startWebSocket(int nPort, Boolean isSSL)
        {
            WebSocketServer socketServer = null;
            try
            {
                var protocol = isSSL ? "wss" : "ws";
                var url = protocol + "://" + Main.SERVER_HOST + ":" + nPort;
                socketServer = new WebSocketServer(url);
                if (isSSL)
                {
                    socketServer.Certificate = sslCert;
                }
                Logger.Debug("socket server create : " + url);
                // The lambda runs once for each accepted connection and wires that connection's
                // handlers.
                socketServer.Start(socket =>
                {
                    socket.OnOpen = () => { Logger.Debug("Listening... Start InnoFileTrans Server"); };
                    socket.OnClose = () =>
                    {
                        Logger.Debug("Socket Closed");
                        // Drops the connection's EcmFunctions so the dictionary does not keep
                        // growing with closed sockets.
                        lock (socketExtraInfos) socketExtraInfos.Remove(socket);
                    };
                    socket.OnMessage = strRecv =>
                    {
                        Logger.Debug("Socket Recv : " + strRecv);

                        String strSend = null;

                        Packet recvPacket = Packet.createRecvPacket(strRecv);
                        // The origin is checked on every message, not only on CONNECT. A
                        // disallowed origin gets an ERROR reply with code 99 for each request, and
                        // nothing is executed.
                        if (!IsAllowedOrigin(socket.ConnectionInfo.Origin))
                        {
                            strSend = Packet.createSendPacketError(recvPacket.Seq, Packet.ERROR_UNKNOWN, "origin not allowed: " + socket.ConnectionInfo.Origin).makePacket();
                        }
                        else if (recvPacket.Mode == "CONNECT")
                        {
                            // base URL 설정
                            String baseUrl = recvPacket.Name;
                            EcmFunctions ecmFunc = getEcmFunctions(socket);
                            // An empty or missing NAME leaves the base URL that the EcmFunctions
                            // already holds.
                            if (baseUrl != null && baseUrl != "")
                            {
                                ecmFunc.setBaseUrl(baseUrl);
                            }
                            String documentRoot = ecmFunc.getDocumentRoot();

                            // The reply data is tab-separated key/value pairs: "version", the file
                            // version, "baseUrl", the received NAME, "documentRoot" and the root.
                            // A null baseUrl is written as empty text.
                            String data = "version\t" + ASSEMBLY_VERSION
                                + "\tbaseUrl\t" + baseUrl
                                + "\tdocumentRoot\t" + documentRoot;
                            strSend = Packet.createSendPacket("CONNECT_ACK", recvPacket.Seq, data).makePacket();

                        }
                        else if (recvPacket.Mode == "FUNC")
                        {
                            EcmFunctions ecmFunc = getEcmFunctions(socket);
                            try
                            {
                                Logger.Debug("functionName=" + recvPacket.Name);
                                Logger.Debug("prms=" + recvPacket.Data);
                                Dictionary<String, Object> obj = new Dictionary<String, Object>();
                                // NAME selects the function and PRMS carries its parameters, and
                                // obj is a fresh dictionary for each call. A null result becomes
                                // "", so the GetType calls below never see null.
                                Object result = ecmFunc.call(recvPacket.Name, recvPacket.Data, obj) ?? "";
                                Logger.Debug("result=" + (result !=null ? result.ToString() : null));
                                Logger.Debug("result=" + result.GetType().IsAssignableFrom(typeof(List<String>)));
                                Logger.Debug("result=" + typeof(List<String>).IsAssignableFrom(result.GetType()));
                                String strResult = null;
                                // This is true only when the runtime type is List<String> or a
                                // base type of it, so other collections fall through to ToString.
                                // Items are joined with newlines: ["a","b"] builds "\na\nb", and
                                // Substring(1) drops the leading newline to give "a\nb". An empty
                                // list leaves strResult null, which is sent as an empty RESULT.
                                if (result.GetType().IsAssignableFrom(typeof(List<String>)))
                                {
                                    foreach (String item in (List<String>)result)
                                    {
                                        strResult = strResult + "\n" + item;
                                    }
                                    if (strResult != null && strResult.Length > 0)
                                    {
                                        strResult = strResult.Substring(1);
                                    }
                                }
                                else
                                {
                                    strResult = result.ToString();
                                }
                                strSend = Packet.createSendPacket("FUNC_ACK", recvPacket.Seq, strResult).makePacket();

                                Logger.Debug("strSend=" + strSend);
                            }
                            catch (Exception ex)
                            {
                                // Any exception from the call or from formatting its result
                                // becomes an ERROR packet carrying 99 and the exception message.
                                // The reply keeps the request's SEQ so the client can match it to
                                // its request.
                                Logger.Error(ex);
                                strSend = Packet.createSendPacketError(recvPacket.Seq, Packet.ERROR_UNKNOWN, ex.Message).makePacket();
                            }
                        }

                        Logger.Debug("Socket Send : " + strSend);
                        socket.Send(strSend);
                    };
                });
                return socketServer;
            }
            catch (Exception e)
            {
                // Failures while creating or starting the server are logged and reported as null,
                // which startServer passes on.
                Logger.Error(e);
                return null;
            }

        }




    }
}
