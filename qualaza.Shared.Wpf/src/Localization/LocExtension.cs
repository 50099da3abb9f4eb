/*
 * Turns a Loc key into a one-way binding on the shared localization service's indexer, so the text
 * is read through data binding rather than fixed once at load.
 */
using System.Windows.Data;
using System.Windows.Markup;

namespace SolriRen.App.Localization;

[MarkupExtensionReturnType(typeof(string))]
public sealed class LocExtension : MarkupExtension
{
    [ConstructorArgument("key")]
    public string Key { get; set; } = string.Empty;

    public LocExtension() { }
    public LocExtension(string key) { Key = key; }

    public string? Default { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // Fallback is Default when set, otherwise the raw key; for example, key Title with no
        // Default displays Title if the binding cannot resolve.
        var fallback = string.IsNullOrEmpty(Default) ? Key : Default;
        var indexerPath = "[" + Key + "]";
        var binding = new Binding(indexerPath)
        {
            Source = LocalizationService.Instance,
            Mode = BindingMode.OneWay,
            FallbackValue = fallback,
        };
        // A null value from the indexer is replaced by Default only when one was given.
        if (!string.IsNullOrEmpty(Default))
            binding.TargetNullValue = Default;

        return binding.ProvideValue(serviceProvider);
    }
}
