using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Telderia.UI.View.Controls
{
    /// <summary>
    /// Элемент с цветным текстом и с черным текстом(обычный).
    /// В создании добавлены зависимости на Label(цветной) и Text(черный) для Binding с моделью.
    /// 
    /// После инициализации:
    /// 1) Загружаем визуальное дерево (TextBlock TemplateRoot)
    ///     - OnLoad
    /// 2) Свойство выбранное у Binding ставим в TextBlock:
    ///     - BuildTemplate(LabelChangedCallback, TextChangedCallback)
    /// </summary>
    public class TextBlockWithLabel : Control
    {
        /// <summary>
        /// Имя TextBlock(цветной), нужно для поиска
        /// </summary>
        private const string TextBlockName = "TemplateRoot";

        /// <summary>
        /// Поиск TextBlock в composition visual tree. 
        /// Используется после первичной загрузки Custom Control
        /// </summary>
        private TextBlock TextBlock
        {
            // Stays null until a template with a TextBlock part named TemplateRoot has been
            // applied, and while it is null BuildTemplate does nothing.
            get;
            set;
        }

        /// <summary>
        /// Callback для свойства <see cref="LabelProperty"/>.
        /// Перезаписывает полный новый Template для контролла
        /// </summary>
        /// <param name="d">Control Label</param>
        private static void LabelChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A Label change rebuilds both runs, because BuildTemplate clears and re-adds every
            // inline.
            BuildTemplate((TextBlockWithLabel) d);
        }
        
        /// <summary>
        /// Label Propery, Dependency Property in MVVM
        /// </summary>
        public static readonly DependencyProperty LabelProperty =
          DependencyProperty.Register("Label", typeof(string), typeof(TextBlockWithLabel),
          new PropertyMetadata("", LabelChangedCallback));

        /// <summary>
        /// Label property. Используется по назначению.
        /// </summary>
        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set
            {
                SetValue(LabelProperty, value);
            }
        }
        
        /// <summary>
        /// Callback для свойства <see cref="TextProperty" />
        /// Перезаписывает полный новый Template для контролла
        /// </summary>
        /// <param name="d">Control Label</param>
        private static void TextChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BuildTemplate((TextBlockWithLabel)d);
        }

        /// <summary>
        /// Text Propery, Dependency Property in MVVM
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(TextBlockWithLabel),
            new PropertyMetadata("", TextChangedCallback));

        /// <summary>
        /// Text property. Используется по назначению.
        /// </summary>
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set
            {
                SetValue(TextProperty, value);
            }
        }

        /// <summary> Label foreground property, dependency property in MVVM </summary>
        public static readonly DependencyProperty LabelForegroundProperty =
           DependencyProperty.Register("LabelForeground", typeof(System.Windows.Media.Brush), typeof(TextBlockWithLabel),
           new PropertyMetadata(null));

        /// <summary>
        /// Setter для цветного шрифта
        /// </summary>
        public System.Windows.Media.Brush LabelForeground
        {
            get
            {
                return (System.Windows.Media.Brush)GetValue(LabelForegroundProperty);
            }
            set
            {
                SetValue(LabelForegroundProperty, value);
            }
        }

        /// <summary>
        /// CTOR
        /// </summary>
        public TextBlockWithLabel()
        {
            // The default style is looked up by this type, and its template must contain a
            // TextBlock named TemplateRoot.
            DefaultStyleKey = typeof(TextBlockWithLabel);
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Waits until the control is fully created / loaded.
        /// </summary>
        /// <param name="sender">Not used</param>
        /// <param name="e">Not used</param>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Applying the template again on Loaded fetches the part and rebuilds the runs.
            // Repeating this is harmless because BuildTemplate clears the inlines first.
            this.OnApplyTemplate();
        }

        /// <summary>
        /// Start getTemplate(destroy template)
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // This is null if the template has no part with this name or the part is not a
            // TextBlock.
            TextBlock = GetTemplateChild(TextBlockName) as TextBlock;

            // Values set before the template existed were ignored by the callbacks, so the runs
            // are built here.
            BuildTemplate(this);
        }

        /// <summary>
        /// Build new Template
        /// </summary>
        /// <param name="source"></param>
        private static void BuildTemplate(TextBlockWithLabel source)
        {
            // Аккуратно пересоздаем весь Template
            if (source.TextBlock != null)
            {
                // Clearing first makes each rebuild replace both runs instead of appending more.
                source.TextBlock.Inlines.Clear();
                // Font size, family and brushes are copied when the runs are built. Later changes
                // to FontSize, FontFamily, Foreground or LabelForeground only show after Label,
                // Text or the template changes. Without a LabelForeground the label takes Foreground.
                source.TextBlock.Inlines.Add(new Run
                {
                    Text = source.Label,
                    FontSize = source.FontSize,
                    FontFamily = source.FontFamily,
                    Foreground = source.LabelForeground ?? source.Foreground
                });
                source.TextBlock.Inlines.Add(new Run
                {
                    Text = source.Text,
                    FontSize = source.FontSize,
                    FontFamily = source.FontFamily,
                    Foreground = source.Foreground
                });
            }
        }
    }
}
