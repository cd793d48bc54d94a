/*
 * Writes console log lines stamped with local time to the millisecond and tagged DEBUG or ERROR;
 * the one-argument Error passes a null message, so no text comes before the exception.
 */
using System;

namespace DrataNor.ExECM
{
    /// <summary>
    /// 시각이 붙은 로그를 콘솔에 남긴다
    /// </summary>
    public static class Logger
    {
        public static void Debug(String message)
        {
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " DEBUG " + message);
        }

        public static void Error(Exception ex)
        {
            Error(ex, null);
        }

        public static void Error(Exception ex, String message)
        {
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " ERROR " + (message == null ? "" : message + " ") + ex);
        }
    }
}
