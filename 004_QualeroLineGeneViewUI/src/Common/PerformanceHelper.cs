using System;
using System.Diagnostics;

namespace Qualero.LineGene.View.UI
{
    /// <summary>
    /// Measures a block: <c>using (PerformanceHelper.Start(this, "name")) { ... }</c> writes how
    /// long the block took to the debug log.
    /// </summary>
    public static class PerformanceHelper
    {
        public static IDisposable Start(object owner, string name)
        {
            return new Measurement(owner == null ? name : owner.GetType().Name + "." + name);
        }

        private sealed class Measurement : IDisposable
        {
            private readonly string _name;
            private readonly Stopwatch _watch = Stopwatch.StartNew();

            public Measurement(string name)
            {
                _name = name;
            }

            public void Dispose()
            {
                _watch.Stop();
                if (AppCommon.Logger.IsDebugEnabled)
                    AppCommon.Logger.Debug("{0} took {1} ms", _name, _watch.ElapsedMilliseconds);
            }
        }
    }
}
