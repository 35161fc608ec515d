using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Markup;

namespace Selmelia.Utilities
{
    [MarkupExtensionReturnType(typeof(object))]
    public class TranslateExtension : MarkupExtension
    {
        public string Key { get; set; }

        public TranslateExtension() { }

        public TranslateExtension(string key)
        {
            Key = key;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (string.IsNullOrEmpty(Key))
                return "[Missing Key]";

            FrameworkElement targetElement = null;
            if (serviceProvider.GetService(typeof(IProvideValueTarget)) is IProvideValueTarget target)
            {
                targetElement = target.TargetObject as FrameworkElement;
            }

            // create a binding to our TranslationSource with the target element
            var source = new TranslationSource(Key, targetElement);
            var binding = new Binding("TranslatedText")
            {
                Source = source,
                Mode = BindingMode.OneWay
            };

            return binding.ProvideValue(serviceProvider);
        }
    }

    /// <summary>
    /// Observable source that provides the translated text and notifies when the language changes.
    /// </summary>
    public class TranslationSource : INotifyPropertyChanged
    {
        private readonly string _key;
        private readonly WeakReference<FrameworkElement> _targetElement;
        private bool _isShrunk;
        private bool _originalWasLocal;
        private double _baseFontSize = -1;

        public TranslationSource(string key, FrameworkElement target = null)
        {
            _key = key;
            if (target != null)
            {
                _targetElement = new WeakReference<FrameworkElement>(target);
                target.Loaded += OnTargetLoaded;
                target.Unloaded += OnTargetUnloaded;
            }
            LocalizationManager.LanguageChanged += OnLanguageChanged;
        }

        private void OnTargetLoaded(object sender, RoutedEventArgs e)
        {
            LocalizationManager.LanguageChanged -= OnLanguageChanged;
            LocalizationManager.LanguageChanged += OnLanguageChanged;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TranslatedText)));
            if (sender is FrameworkElement element)
            {
                UpdateFontSize(element);
            }
        }

        private void OnTargetUnloaded(object sender, RoutedEventArgs e)
        {
            LocalizationManager.LanguageChanged -= OnLanguageChanged;
            if (sender is FrameworkElement element && _isShrunk)
            {
                RestoreOriginalSize(element);
            }
            _baseFontSize = -1;
            _isShrunk = false;
            _originalWasLocal = false;
        }

        /// <summary>
        /// Provides the translation. When the UI resolves this property, we look up the translation.
        /// Also check dynamic font recalculation when this property is accessed.
        /// </summary>
        public string TranslatedText
        {
            get
            {
                var translation = LocalizationManager.Instance.Translate(_key);

                if (_targetElement != null && _targetElement.TryGetTarget(out var element) && element.IsLoaded)
                {
                    UpdateFontSize(element);
                }

                return translation;
            }
        }

        private void OnLanguageChanged()
        {
            // Notify UI that the property changed so bindings fire immediately
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TranslatedText)));

            if (_targetElement != null && _targetElement.TryGetTarget(out var element) && element.IsLoaded)
            {
                UpdateFontSize(element);
            }
        }

        private void UpdateFontSize(FrameworkElement element)
        {
            // Disable auto-shrink completely for English
            string currentLang = LocalizationManager.Instance.GetCurrentLanguage();
            if (currentLang != null && currentLang.StartsWith("en", StringComparison.OrdinalIgnoreCase))
            {
                // Always restore to original if user switches to English
                if (_isShrunk)
                {
                    RestoreOriginalSize(element);
                }
                return;
            }

            string translatedText = LocalizationManager.Instance.Translate(_key);
            string originalText = _key;

            if (string.IsNullOrEmpty(translatedText) || string.IsNullOrEmpty(originalText))
                return;

            // Only cache the size if we haven't shrunk yet
            if (!_isShrunk)
            {
                var localVal = element.ReadLocalValue(TextElement.FontSizeProperty);
                _originalWasLocal = localVal != DependencyProperty.UnsetValue;

                var effectiveVal = element.GetValue(TextElement.FontSizeProperty);
                if (effectiveVal is double size && !double.IsNaN(size))
                {
                    _baseFontSize = size;
                }
            }

            if (_baseFontSize <= 0) return; // sizing not ready yet

            // Tolerance of 1.25 since translated text often needs more space 
            // and we don't want it to go too small easily.
            if ((double)translatedText.Length / originalText.Length > 1.25 && (translatedText.Length - originalText.Length > 5))
            {
                double scale = (double)originalText.Length * 1.25 / translatedText.Length;
                // Floor at 60% of original size to keep it readable
                scale = Math.Max(0.6, scale);

                double newSize = _baseFontSize * scale;

                // Ensure minimum font size of 10
                newSize = Math.Max(newSize, 10);
                // Do not exceed the base font size
                newSize = Math.Min(newSize, _baseFontSize);

                element.SetValue(TextElement.FontSizeProperty, newSize);
                _isShrunk = true;
            }
            else
            {
                if (_isShrunk)
                {
                    RestoreOriginalSize(element);
                }
            }
        }

        private void RestoreOriginalSize(FrameworkElement element)
        {
            if (_originalWasLocal)
            {
                element.SetValue(TextElement.FontSizeProperty, _baseFontSize);
            }
            else
            {
                element.ClearValue(TextElement.FontSizeProperty);
            }
            _isShrunk = false;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        ~TranslationSource()
        {
            LocalizationManager.LanguageChanged -= OnLanguageChanged;
        }
    }
}
