using System;

namespace Ellenex.IolinkAnalyzer.AnalyzerCom {
    /// <summary>
    /// General exception for errors in the Analyzer communication
    /// </summary>
    public class AnalyzerComException : Exception {
        /// <summary>
        /// Constructs an AnalyzerComException with no message and no inner exception
        /// </summary>
        public AnalyzerComException()
        {

        }

        /// <summary>
        /// Constructs an AnalyzerComException with the provided message and no inner exception
        /// </summary>
        /// <param name="message">The message to be used in the AnalyzerComException</param>
        public AnalyzerComException(string message) : base(message)
        {

        }

        /// <summary>
        /// Constructs an AnalyzerComException with the provided message and inner exception
        /// </summary>
        /// <param name="message">Message for the AnalyzerComException</param>
        /// <param name="inner">Inner exception for the AnalyzerComException</param>
        public AnalyzerComException(string message, Exception inner) : base(message, inner)
        {

        }
    }
}
