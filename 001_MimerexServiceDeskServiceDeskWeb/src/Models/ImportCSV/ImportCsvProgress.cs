using System.IO;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ImportCSV
{
    ///<summary>Class stores information about the progress of import data</summary>
    public class ImportCsvProgress
    {
        /// <summary>
        /// Receives the same writer the import prints to, so readers see output while the import is
        /// still running.
        /// </summary>
        private TextWriter textWriter;

        ///<summary>Information handling of individual columns during import:File and line, severity(warning, error), message</summary>
        public TextWriter TextWriter
        {
            get => textWriter;
            set => textWriter = value;
        }

        /// <summary>
        /// Null means the import has not produced a result yet; true and false mean finished
        /// without or with errors.
        /// </summary>
        private bool? result;

        /// <summary>
        /// Indicate the end of the import. Has three states necessary for the start of the import:
        /// null - neodstartovaný import, true - import ukončen bez chyby  false - import ukončen s chybou
        /// </summary>
        public bool? Result {
            get => result;
            set => result = value;
        }

        /// <summary>
        /// Set only when the background run returns; an exception in the run leaves it false.
        /// </summary>
        private bool finished;

        /// <summary>
        /// Indicates whether the import is finished.
        /// </summary>
        public bool Finished { 
            get => finished;
            set => finished = value;
        }

       
    }
}
