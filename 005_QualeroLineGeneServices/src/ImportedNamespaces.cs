// Namespaces that some files import but from which they use nothing.
namespace Communication
{
}

namespace Qualero.LineGene.Communictaions
{
}

namespace Qualero.LineGene.Common.Utils
{
}

namespace Qualero.LineGene.DAL
{
}

namespace Qualero.LineGene.Commons.Utils
{
}

namespace Qualero.LineGene.Models.CustomConfig
{
}

namespace Qualero.LineGene.Algorithms.Analysis
{
}

namespace Qualero.LineGene.Algorithms.QuantifiedAbsolute
{
}

namespace Qualero.LineGene.Services.CalibrationAnalysisHelpers
{
}

namespace Qualero.LineGene.Services.CustomReport201604
{
}

namespace Commons
{
}

namespace Qualero.LineGene.Analysis.MP
{
}

namespace Qualero.LineGene.Commons.Device.Communicate.SerialTcpLib
{
}

namespace Qualero.LineGene.Commons.Helpers
{
}

namespace Qualero.LineGene.Models.GeneralExperiment
{
}
