/*
 * Declares ProcessStartRunExperiment as a static entry point; its body performs no action when
 * called.
 */
using Qualero.LineGene.Commons.Log;
using System.Windows;

namespace Qualero.LineGene.Services
{
    public class RunningExperimentInstanceHelper
    {
        /// <summary>
        /// 通过启动继续运行实验的实例
        /// </summary>
        public static void ProcessStartRunExperiment()
        {
            
        }
    }
}
