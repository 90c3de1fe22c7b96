/*
 * Runs Ct analysis on an experiment. It builds a context whose fluorescence data is calibrated
 * once up front. Then, for each assay used on the plate, it sets that assay as the current target
 * and runs S-curve fitting, Ct calculation, standard-curve fitting and concentration calculation
 * in that order. Execute also accepts the context's results, while ExecuteReturnContext returns
 * the context without accepting them. The stages are virtual, so subclasses can replace single
 * steps.
 */
using System;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.Commons
{
    public class CtAnalysisAlgorithm : IAnalysisAlgorithm
    {
        public void Execute(Experiment exper)
        {
            CtAnalyzeAlgorithmContext context = ExecuteReturnContext(exper);

            context.Logger.Info("Accept ct analyzed result.");
            context.AcceptAnalyzedResult();

            context.Logger.Info("Ct Analysis end.");
        }

        public CtAnalyzeAlgorithmContext ExecuteReturnContext(Experiment exper)
        {
            CtAnalyzeAlgorithmContext context = CreateAnalyzeAlgorithmContext(exper);

            context.Logger.Info("Ct Analysis start.");

            Action<Assay> ExecuteCurrentTargetAlgs =
                (assay) =>
                {
                    // The stages work on context.CurrentTarget, so the target has to be set before
                    // they run.
                    context.SetCurrentTarget(assay);                    
                    ExecuteCurrentTarget(context);
                };

            foreach (var assay in exper.GetPlateUsedAssays())
                ExecuteCurrentTargetAlgs(assay);

            return context;
        }

        protected virtual void ExecuteCurrentTarget(ICtAnalyzeAlgorithmContext context)
        {
            // Overrides can replace this whole per-target sequence, or just one stage through the
            // virtual methods below.
            CalibrateCurrentTargetData(context);

            CalculateCurrentTargetCt(context);

            CalculateCurrentTargetConcentration(context);
        }

        protected virtual void CalibrateCurrentTargetData(ICtAnalyzeAlgorithmContext context)
        {
            context.Logger.Info("CalibrateData start.");

            context.Logger.Info("SCurveFittingAlg execute.");
            SCurveFittingAlg sCurveFittingAlg = new SCurveFittingAlg();
            sCurveFittingAlg.Fitting(context);

            context.Logger.Info("CalibrateData end.");
        }

        protected virtual void CalculateCurrentTargetCt(ICtAnalyzeAlgorithmContext context)
        {
            context.Logger.Info("CalculateCt start.");

            CtCalcAlg calcAlg = new CtCalcAlg();
            calcAlg.Calculate(context);

            context.Logger.Info("CalculateCt end.");
        }

        protected virtual void CalculateCurrentTargetConcentration(ICtAnalyzeAlgorithmContext context)
        {
            context.Logger.Info("StandardCurveCalcAlg execute.");
            StandardCurveCalcAlg standardCurveCalcAlg = new StandardCurveCalcAlg();
            // The standard curve for the current target is computed over the plate's well count
            // before ConcentrationCalcAlg runs for the same target.
            standardCurveCalcAlg.Calculate(context.CurrentTarget, context.Exper.GetWellCount());

            context.Logger.Info("ConcentrationCalcAlg execute.");
            ConcentrationCalcAlg concentrationCalcAlg = new ConcentrationCalcAlg();
            concentrationCalcAlg.Calculate(context.CurrentTarget);
        }

        protected virtual CtAnalyzeAlgorithmContext CreateAnalyzeAlgorithmContext(Experiment exper)
        {
            CtAnalyzeAlgorithmContext algContext = new CtAnalyzeAlgorithmContext(exper);
            // Calibration runs once here, with false as its argument, before any target is
            // processed.
            algContext.CalibrateFlrData(false);

            return algContext;
        }
    }
}
