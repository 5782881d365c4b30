/*
 * Defines five named dialog kinds: success, error, warning, info and question.
 */
namespace PersonalFinanceManager.Views
{
    public enum DialogType
    {
        Success,
        Error,
        Warning,
        Info,
        Question
    }
}
