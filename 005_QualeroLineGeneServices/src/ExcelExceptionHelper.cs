/*
 * Turns a COM exception whose message contains the ErrInitFail code into an ApplicationException
 * carrying the localized ExcelNotInstalled message; any other exception is returned unchanged.
 */
using System;
using System.Runtime.InteropServices;

namespace Qualero.LineGene.Services
{
    public static class ExcelExceptionHelper
    {
        private const string ErrInitFail = "80040154";

        /// <summary>
        /// 封装COM异常
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        public static Exception Wrap(COMException ex)
        {
            // The match is a plain substring search in the message text, and the caller decides
            // whether to throw the result.
            if (ex.Message.IndexOf(ErrInitFail) >= 0)
            {
                return new ApplicationException(I18nHelper.GetMessage("ExcelNotInstalled"));
            }
            else
                return ex;
        }
    }
}
