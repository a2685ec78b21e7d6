// Stand-in for the FreeTextBox control library, which no registry here serves.
// Controls/DateBox.cs imports its namespace and calls nothing from it, so the namespace alone is declared.
namespace FreeTextBoxControls
{
}
