/*
 * Starts the Windows Forms application. It first loads the TLS certificate from an embedded
 * password-protected PFX resource, then terminates other processes named ExECM. It then takes a
 * named mutex, so that only the instance holding it goes on to run MainForm with the certificate.
 */
using DrataNor.ExECM;
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace ExECM
{
    static class Program
    {
        /// <summary>
        /// 해당 애플리케이션의 주진입점입니다.
        /// </summary>
        [STAThread]
        static void Main()
        {
            
            // Created before anything else, so an unreadable resource or a wrong password throws
            // before any process is killed.
            var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(Properties.Resources.execm_pfx, "execm!@#$");

            // 1.0.6.4 - 실행 시 기존 프로세스 종료
            try
            {
                Process currentProcess = Process.GetCurrentProcess();
                Logger.Debug("start kill process");
                // Matching is by process name, so every other running ExECM is killed, not just
                // one. Failures are logged and startup continues.
                Process[] processes = Process.GetProcessesByName("ExECM");
                Console.Write("process size=" + processes.Length);
                for (int i = 0; i < processes.Length; i++)
                {
                    if (currentProcess.Id != processes[i].Id)
                    {
                        processes[i].Kill();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            var appname = @"4AD31D94-659B-44A7-9277-1DD793E415D1";
            // With initiallyOwned set to true, this call owns the mutex immediately if it creates
            // it. If the mutex already exists, WaitOne below waits up to one second for the holder
            // to release it.
            var mutex = new Mutex(true, appname);


            var ts = new TimeSpan(0, 0, 1);
            bool hasHandle = false;
            try
            {
                hasHandle = mutex.WaitOne(ts);
            }
            catch (AbandonedMutexException ex)
            {
                // An abandoned mutex means the previous owner exited without releasing it; WaitOne
                // still grants ownership, so startup proceeds.
                Logger.Debug("ERROR:" + ex);
                hasHandle = true;
            }

            if (!hasHandle)
            {
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(cert));
            // Keeps the mutex reachable until Application.Run returns, so it is not collected and
            // released while the form is running.
            GC.KeepAlive(mutex);
        }
    }
}
