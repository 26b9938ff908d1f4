// Stand-in for the host's plug-in API: the views, popups and printer that the host lends a plug-in.
using System.Collections.Generic;
using Resto.Front.Api.V5.Data.Cheques;
using Resto.Front.Api.V5.Data.View;

namespace Resto.Front.Api.V5.UI
{
    public interface IViewManager
    {
        /// <summary>Returns null when the popup is cancelled.</summary>
        IInputDialogResult ShowInputPopup(string title, InputTypes inputTypes);
        IInputDialogResult ShowExtendedNumericInputPopup(string title, string subtitle, ExtendedInputSettings settings);
        /// <summary>Returns the index of the chosen item, or -1 when nothing is chosen.</summary>
        int ShowChooserPopup(string title, IReadOnlyList<string> items);
    }

    public interface IReceiptPrinter
    {
        void Print(ReceiptSlip slip);
    }

    public interface IProgressBar
    {
        void ChangeMessage(string message);
    }
}

namespace Resto.Front.Api.V5.Data.View
{
    public enum InputTypes
    {
        OnlyPositiveIntegers,
        Card,
    }

    public interface IInputDialogResult
    {
    }

    public interface INumberInputResult : IInputDialogResult
    {
        int Number { get; }
    }

    public interface INumericStringInputResult : IInputDialogResult
    {
        string NumericString { get; }
    }

    public interface ICardInputResult : IInputDialogResult
    {
        string Track2 { get; }
    }

    public class ExtendedInputSettings
    {
        public bool EnableNumericString { get; set; }
        public string TabTitleNumericString { get; set; }
    }
}
