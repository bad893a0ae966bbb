using System;

namespace AgentManager.BLL.Tools
{
    /// <summary>
    /// Classe finalizata per l'elaborazione delle exception
    /// </summary>
    public static class ExceptionFormatter
    {
        /// <summary>
        /// Formattazione della exceprtion con passaggio di una descrizione
        /// </summary>
        /// <param name="ex">exception da formattare</param>
        /// <param name="description">descrizione da attribuire alla exception</param>
        /// <returns>Stringa contente il testo formattato</returns>
        public static string LogException(this Exception ex, string description)
        {
            // Walks at most three inner exceptions; deeper ones are dropped. Each entry ends with
            // CRLF.
            string mexError = $"Desc: {description}\r\n";
            mexError += $"Ex: {ex.Message} - {ex.StackTrace}\r\n";
            if (ex.InnerException != null)
            {
                mexError += $"Ex2: {ex.InnerException.Message} - {ex.InnerException.StackTrace}\r\n";
                if (ex.InnerException.InnerException != null)
                {
                    mexError += $"Ex3: {ex.InnerException.InnerException.Message} - {ex.InnerException.InnerException.StackTrace}\r\n";
                    if (ex.InnerException.InnerException.InnerException != null)
                    {
                        mexError += $"Ex4: {ex.InnerException.InnerException.InnerException.Message} - {ex.InnerException.InnerException.InnerException.StackTrace}\r\n";
                    }
                }
            }

            return mexError;
        }

        /// <summary>
        /// Formattazione log del system error con passaggio di un errorcode e una descrizione
        /// </summary>
        /// <param name="systemErrorCode">system error code della System.ComponentModel.Win32Exception()</param>
        /// <param name="description">descrizione da attribuire alla exception</param>
        /// <returns>>Stringa contente il testo formattato</returns>
        public static string LogSystemError(int systemErrorCode, string description)
        {
            string mexError = $"Desc: {description}\r\n";

            // Only Win32 codes 5 and 1060 get a description; any other code is reported by number
            // alone.
            switch (systemErrorCode)
            {
                case 5:
                    mexError += $"Ex: ErrorCode:{systemErrorCode} - Accesso negato\r\n";
                    break;

                case 1060:
                    mexError += $"Ex: ErrorCode:{systemErrorCode} - Il servizio specificato non esiste come servizio installato\r\n";
                    break;
                default:
                    mexError += $"Ex: ErrorCode:{systemErrorCode}\r\n check list of error at \"https://docs.microsoft.com/it-it/windows/win32/debug/system-error-codes\"";
                    break;
            }

            return mexError;
        }
    }
}
