/*
 * Backs a user control whose three flags pick how partitions are laid out when cloning, and whose
 * text box holds the reserved free space; the flags and the text bind two-way by default, so
 * changes reach the host. The box updates ReservedFreeSpaceText on every keystroke. Two handlers
 * sit in front of it: typed and pasted text are merged into the current text at the caret, and
 * IsValidDecimalInput decides whether that result may stand.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GallaRia.Controls;

public partial class ResizeModeSelector : UserControl {
    public static readonly DependencyProperty KeepOriginalProperty = RegisterBoolean(nameof(KeepOriginal));
    /// <summary>
    /// Defaults to true, so a fresh control starts in this mode while the other two flags start
    /// false.
    /// </summary>
    public static readonly DependencyProperty UseAllTargetProperty = RegisterBoolean(nameof(UseAllTarget), defaultValue: true);
    public static readonly DependencyProperty LeaveFreeSpaceProperty = RegisterBoolean(nameof(LeaveFreeSpace));
    /// <summary>
    /// Kept as text so partial entries such as "3." or an empty box can exist while typing; it
    /// starts as "0".
    /// </summary>
    public static readonly DependencyProperty ReservedFreeSpaceTextProperty =
        DependencyProperty.Register(
            nameof(ReservedFreeSpaceText),
            typeof(string),
            typeof(ResizeModeSelector),
            new FrameworkPropertyMetadata("0", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
    public static readonly DependencyProperty DecreaseCommandProperty =
        DependencyProperty.Register(nameof(DecreaseCommand), typeof(ICommand), typeof(ResizeModeSelector));
    public static readonly DependencyProperty IncreaseCommandProperty =
        DependencyProperty.Register(nameof(IncreaseCommand), typeof(ICommand), typeof(ResizeModeSelector));
    public static readonly DependencyProperty RequiredSummaryProperty =
        DependencyProperty.Register(nameof(RequiredSummary), typeof(string), typeof(ResizeModeSelector), new PropertyMetadata(""));
    public static readonly DependencyProperty AvailableSummaryProperty =
        DependencyProperty.Register(nameof(AvailableSummary), typeof(string), typeof(ResizeModeSelector), new PropertyMetadata(""));

    public ResizeModeSelector() {
        InitializeComponent();
    }

    public bool KeepOriginal {
        get => (bool)GetValue(KeepOriginalProperty);
        set => SetValue(KeepOriginalProperty, value);
    }

    public bool UseAllTarget {
        get => (bool)GetValue(UseAllTargetProperty);
        set => SetValue(UseAllTargetProperty, value);
    }

    public bool LeaveFreeSpace {
        get => (bool)GetValue(LeaveFreeSpaceProperty);
        set => SetValue(LeaveFreeSpaceProperty, value);
    }

    public string ReservedFreeSpaceText {
        get => (string)GetValue(ReservedFreeSpaceTextProperty);
        set => SetValue(ReservedFreeSpaceTextProperty, value);
    }

    public ICommand DecreaseCommand {
        get => (ICommand)GetValue(DecreaseCommandProperty);
        set => SetValue(DecreaseCommandProperty, value);
    }

    public ICommand IncreaseCommand {
        get => (ICommand)GetValue(IncreaseCommandProperty);
        set => SetValue(IncreaseCommandProperty, value);
    }

    public string RequiredSummary {
        get => (string)GetValue(RequiredSummaryProperty);
        set => SetValue(RequiredSummaryProperty, value);
    }

    public string AvailableSummary {
        get => (string)GetValue(AvailableSummaryProperty);
        set => SetValue(AvailableSummaryProperty, value);
    }

    /// <summary>
    /// Gives each mode flag two-way-by-default binding, so a flag changed in the control writes
    /// back to its source.
    /// </summary>
    private static DependencyProperty RegisterBoolean(string name, bool defaultValue = false) {
        return DependencyProperty.Register(
            name,
            typeof(bool),
            typeof(ResizeModeSelector),
            new FrameworkPropertyMetadata(defaultValue, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
    }

    /// <summary>
    /// Runs before typed text reaches the box; setting Handled drops the keystroke and leaves the
    /// text unchanged.
    /// </summary>
    private void AllowDecimalNumberInput(object sender, TextCompositionEventArgs e) {
        if (sender is not TextBox textBox) {
            return;
        }

        // Judges the text as it would read after the input, with the selection replaced. For
        // example, "12.5" with "2" selected and "9" typed gives "19.5".
        string resultingText = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength)
            .Insert(textBox.SelectionStart, e.Text);

        e.Handled = !IsValidDecimalInput(resultingText);
    }

    /// <summary>
    /// Pastes bypass PreviewTextInput, so they get the same check here; a paste with no Unicode
    /// text is cancelled outright.
    /// </summary>
    private void PasteDecimalNumber(object sender, DataObjectPastingEventArgs e) {
        if (sender is not TextBox textBox || !e.DataObject.GetDataPresent(DataFormats.UnicodeText) ||
            e.DataObject.GetData(DataFormats.UnicodeText) is not string pasteText) {
            e.CancelCommand();
            return;
        }

        string resultingText = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength)
            .Insert(textBox.SelectionStart, pasteText);

        if (!IsValidDecimalInput(resultingText)) {
            e.CancelCommand();
        }
    }

    /// <summary>
    /// Accepts empty text, or digits with at most one separator, that parse as a non-negative
    /// invariant-culture number; an empty value is allowed so the box can be cleared.
    /// </summary>
    private static bool IsValidDecimalInput(string value) {
        if (string.IsNullOrEmpty(value)) {
            return true;
        }

        if (value.Any(character => !char.IsDigit(character) && character is not ',' and not '.')) {
            return false;
        }

        // A comma counts as a decimal point, so "2,5" becomes "2.5" and parses to 2.5.
        string normalized = value.Replace(',', '.');
        // Rejects a second separator of either kind, so "1,2.3" fails.
        if (normalized.Count(character => character == '.') > 1) {
            return false;
        }

        // A lone "." does not parse, so it is allowed explicitly; it is needed while typing a
        // value such as ".5".
        return normalized == "." || double.TryParse(
            normalized,
            NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture,
            out double decimalValue) && decimalValue >= 0;
    }
}
