using System;

namespace Qualero.LineGene.View.Commons.Util
{
    public static class ExceptionHelper
    {
        /// <summary>
        /// Whether the user needs no message for the exception: the operation was cancelled.
        /// </summary>
        public static bool CanIgnore(Exception ex)
        {
            return ex is OperationCanceledException;
        }
    }
}
