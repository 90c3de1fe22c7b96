/*
 * Hands out service instances. Template and calibration-config services are created once per type
 * and cached in a shared dictionary, while each request for the analysis service builds a new
 * DefaultAnalysisService.
 */
using System;
using System.Collections.Generic;
using Qualero.LineGene.Services.Impl;

namespace Qualero.LineGene.Services
{
    public static class ServiceHelper
    {
        public static IExperimentTemplateService GetExperimentTemplateService()
        {
            return GetService<IExperimentTemplateService>(() => 
            {
                return new ExperimentTemplateService();
            });
        }
        public static IAnalysisService GetAnalysisService()
        {
            return new DefaultAnalysisService();
        }
        public static IInstrumentCalibrationConfigService GetInstrumentCalibrationConfigService()
		{
            return GetService<IInstrumentCalibrationConfigService>(() =>
                {
                    return new InstrumentCalibrationConfigService();
                });
		}

        /// <summary>
        /// Keyed by the requested interface type; entries are never removed.
        /// </summary>
        static Dictionary<Type, object> _services = new Dictionary<Type,object>();
        /// <summary>
        /// if service is null, use default service
        /// </summary>
        private static T GetService<T>(Func<T> createServiceFunc)
        {
            Type type = typeof(T);
            // The factory runs inside the lock, so each type's service is created at most once,
            // even when the first calls arrive concurrently.
            lock (_services)
            {
                if (!_services.ContainsKey(type))
                {
                    _services.Add(type, createServiceFunc());
                }
            }
            return (T)_services[type];
        }
    }
}
