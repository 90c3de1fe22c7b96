/*
 * Holds process-wide static state for X-axis adjustment: a callback taking a two-dimensional int
 * result and a flag, neither of which is set or invoked here.
 */
using System;
using Qualero.LineGene.Commons.Device.Communicate.SerialTcpLib;
using Qualero.LineGene.Models;
using System.Net.NetworkInformation;
using Qualero.LineGene.Communictaions;
using Qualero.LineGene.Commons.Helpers;
using Qualero.LineGene.Commons.Log;

namespace Qualero.LineGene.Services
{
    public static class InstrumentControlHelper
    {
        public static System.Action<int[,]> AdjustXAxisResultCallback;
        public static bool AdjustingXAxis{ get; set; }
    }
}
