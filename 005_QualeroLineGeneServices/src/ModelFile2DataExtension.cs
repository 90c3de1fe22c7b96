/*
 * Returns the stored model only when its SerialNo property equals the requested serial number;
 * otherwise it returns null.
 */
using System.Runtime.Serialization;

using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services
{
    public static class ModelFile2DataExtension
    {
        public static T GetModel<T>(this ModelFile2Data<T> data, string serialNo) where T : class, ISerializable
        {
            if (data.Properties.Get("SerialNo") == serialNo)
                return data.Model;

            return null;
        }
    }
}
