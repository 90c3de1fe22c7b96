// A namespace that the export imports but from which it uses nothing; the writers themselves are
// in Qualero.LineGene.View.Commons.Util (NPOIHelper, ExcelHelper).
namespace Qualero.LineGene.View.Excel { }
