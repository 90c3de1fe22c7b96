namespace Qualero.LineGene.Services.FileUpgrade
{
    using Qualero.LineGene.Models;

    /// <summary>
    /// 把旧仪器文件转成的 CSV 读入实验.
    /// </summary>
    public interface ICsvToFqd
    {
        void Execute(string csvPath, Experiment exper);
    }
}
