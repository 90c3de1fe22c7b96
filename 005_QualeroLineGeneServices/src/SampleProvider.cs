/*
 * Gives static access to one sample-lookup service, falling back to a mock implementation until a
 * real one is assigned.
 */
using System.Collections.Generic;
using Qualero.LineGene.Services.Impl;

namespace Qualero.LineGene.Services
{
    public static class SampleProvider
    {
        private static ISampleProviderService _provider;
        /// <summary>
        /// if service not set yet, the provider will be mock service
        /// </summary>
        public static ISampleProviderService Provider
        {
            get
            {
                // Created lazily without locking; assigning null makes the next read create a
                // fresh mock.
                if (_provider == null)
                    _provider = new MockSampleProviderService();
                return _provider;
            }
            set { _provider = value; }
        }

        public static Dictionary<string, string> GetSample(string sampleId)
        {
            return Provider.GetSample(sampleId);
        }
    }
}
