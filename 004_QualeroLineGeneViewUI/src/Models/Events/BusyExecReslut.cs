namespace Qualero.LineGene.View.Models.Events
{
    /// <summary>
    /// Holds the result of a function run in the background while a page shows its busy
    /// indicator; handed to the completion callback as the async state.
    /// </summary>
    public class BusyExecReslut<T>
    {
        public T Result { get; set; }
    }
}
