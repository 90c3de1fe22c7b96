using System.Dynamic;

namespace Qualero.LineGene.View.UI
{
    /// <summary>
    /// The messages for XAML bindings: the path names the key, so
    /// <c>{Binding Source={StaticResource i18n}, Path=SetupView.SetupMenu.Copy}</c> shows the
    /// message "SetupView.SetupMenu.Copy".
    /// </summary>
    public class I18nMessages : DynamicObject
    {
        private readonly string _key;

        public I18nMessages()
        {
        }

        private I18nMessages(string key)
        {
            _key = key;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = new I18nMessages(_key == null ? binder.Name : _key + "." + binder.Name);
            return true;
        }

        public override string ToString()
        {
            return I18nHelper.GetMessage(_key);
        }
    }
}
