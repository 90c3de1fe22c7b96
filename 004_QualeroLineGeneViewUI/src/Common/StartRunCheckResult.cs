namespace Qualero.LineGene.View.UI.Common
{
    /// <summary>
    /// Whether a document can start a run, or the first reason why not. The name of each refusal
    /// picks its message ("RunSettingControl.StartRunCheckResult.&lt;name&gt;").
    /// </summary>
    public enum StartRunCheckResult
    {
        Enable = 0,
        Ok = Enable,
        Success = Enable,
        ExperimentDenyDevelopmen,
        HasResult,
        RunRequired,
        AutoLoginNoResponse,
        AutoLoginFailed,
        NotConnectToUpper,
        NotLogin,
        NotPermission,
        NotConnectToInstrument,
        InstrumentBusy,
    }
}
