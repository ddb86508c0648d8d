/*
 * Contract for an input dialog with name and value lists, a description and ShowDialog.
 */
using System.Collections.Generic;

namespace PelteTor.Modules
{
    public interface IDevTesterInputForm
    {
        List<string> Names { set; get; }
        List<string> Values { set; get; }

        string Description { set; get; }

        bool ShowDialog();
    }
}
