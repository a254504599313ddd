/*
 * Base for view models, exposing the shared theme and translator singletons and binding a page
 * property to a translated string.
 */
using Xamarin.Forms;

namespace XTokenPortable
{
    public class ThemeTranslatedViewModel
    {
        public void BindTranslation(Page owner, BindableProperty property, string stringId)
        {
            // The path resolves against the owner's BindingContext, and the converter receives
            // stringId as its parameter.
            Binding binding = new Binding("Translator.Translate", BindingMode.OneWay, GUITranslator.converter, converterParameter: stringId);
            owner.SetBinding(property, binding);
        }

        public ThemeHelper Theme => ThemeHelper.getInstance();

        public GUITranslator Translator => GUITranslator.GetInstance();
    }
}
