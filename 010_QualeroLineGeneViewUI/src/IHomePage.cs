/*
 * Lets callers ask the home page to create all of its templates through one method.
 */
namespace Qualero.LineGene.View.UI
{
    public interface IHomePage
    {
        void CreateAllTemplate();
    }
}
