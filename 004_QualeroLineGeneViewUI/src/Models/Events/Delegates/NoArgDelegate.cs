/*
 * A callback type that takes no arguments and returns nothing.
 */
namespace Qualero.LineGene.View.Models.Events.Delegates
{
    public delegate void NoArgDelegate();
}
