/*
 * Runs once at startup. It registers Web API routes, global MVC filters and MVC routes, then
 * connects every configured DICOM storage root through Netuse.Connect and logs each outcome to
 * App_Data/LOG.txt. Any exception is appended to the same log and swallowed, so startup continues.
 * Roots after a failing one are skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;
using Prinolin.Library.Config;
using Web.Dicom.Server.Models;

namespace Web.Dicom.Server {
    public class WebApiApplication : System.Web.HttpApplication {
        protected void Application_Start() {
            string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "LOG.txt");

            //启动WEB API
            try {
                GlobalConfiguration.Configure(WebApiConfig.Register);
                FilterConfig.RegisterGlobalFilters(GlobalFilters.Filters);
                RouteConfig.RegisterRoutes(RouteTable.Routes);
                // WriteAllText truncates the log, so each start replaces the previous run's
                // entries, and later lines are appended.
                File.WriteAllText(logFile, DateTime.Now.ToString() + " Application_Start Successful \r\n");
                //网络映射
                List<Xml> roots = Constant.GetDicomRoot();
                if (roots.Count < 1) {
                    return;
                }
                for (int i = 0, len = roots.Count; i < len; i++) {
                    Xml root = roots[i];
                    Prinolin.Library.Result res = Prinolin.Library.Netuse.Connect(root, logFile);
                    // Code 1 is logged as True and any other code as False. The message line is
                    // added only when a message is present.
                    File.AppendAllText(logFile, string.Join(string.Empty, new string[] { "\r\n", "Result => " + (res.Code.Equals(1) ? "True" : "False"), string.IsNullOrEmpty(res.Message) ? string.Empty : "\r\nMessage => " + res.Message }));
                }
            }
            catch (Exception ex) {
                File.AppendAllText(logFile, DateTime.Now.ToString() + " Application_Start Exception: \r\n" + ex.Message + "\r\n" + ex.StackTrace + "\r\n");
            }
        }
    }
}
