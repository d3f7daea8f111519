using Ixdalin.VideoSDK.GCALib;

namespace Ixdalin.VideoSDK.Timeline
{
    /// <summary>
    /// Klasse zum Senden von LOG-Meldungen an die Applikation über das Interface DiagnosticLog
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// One shared log instance for all callers of the static LogMessage.
        /// </summary>
        private static DiagnosticLog s_logger = new DiagnosticLog();

        /// <summary>
        /// Methode zum loggen von Informationsmeldungen, Warnungen, Errormeldungen
        /// </summary>
        /// <param name="className">Name der Klasse</param>
        /// <param name="functionName">Name der Funktion</param>
        /// <param name="type">Meldungstyp: Information, Warnung, Error</param>
        /// <param name="message">Meldungstext</param>
        public static void LogMessage(string className, string functionName, string type, string message)
        {
            // Every message is sent with event type trace; the type argument only travels on as
            // text.
            s_logger.LogMessage(className, functionName, type, EventTypes.trace, message);
        }
    }
}
