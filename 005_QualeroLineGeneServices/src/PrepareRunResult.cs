/*
 * Holds whether a run can start and any messages explaining the decision.
 */
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services
{
    public class PrepareRunResult
    {
        public string[] Messages { get; private set; }

        public bool CanRun { get; private set; }

        public PrepareRunResult(bool canRun, string[] messages = null)
        {
            // A null or empty array leaves Messages null, so null means there are no messages.
            if (messages != null && messages.Length > 0) Messages = messages;
            CanRun = canRun;
        }

        /// <summary>
        /// Shortcut for a blocked run with one error message.
        /// </summary>
        public PrepareRunResult(string errorMessage)
        {
            Messages = new string[] { errorMessage };
            CanRun = false;
        }
    }
}
