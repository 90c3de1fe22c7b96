namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// 阳性判断的一行: 熔解峰别名与其阳性温度范围 ("低,高").
    /// </summary>
    public class Positive
    {
        public string MeltAlias { get; set; }

        public string PositiveTemp { get; set; }
    }
}
