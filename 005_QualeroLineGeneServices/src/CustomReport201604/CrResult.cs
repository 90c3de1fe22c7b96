/*
 * One candidate kit result: a condition pattern and the gene type, medication and metabolism
 * velocity texts it gives.
 */
namespace Qualero.LineGene.Services.CustomReport201604
{
    public class CrResult
    {
        //条件表达式
        public string Cond { get; set; }

        //结果值表达式
        public string GeneType { get; set; }
        public string Medication { get; set; }
        public string MetabolismVelocity { get; set; }
    }
}
