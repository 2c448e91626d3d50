// SKELETON (issue 7) - replace.
namespace App
{
    internal sealed class MainForm : BaseForm { }
}
