/*
 * Declares one check that takes a list of strings and returns a boolean result.
 */
using System;
using System.Collections.Generic;

namespace SQLBackupMaster.Plugin.UI
{
    public interface IValidateInput
    {
        bool ValidateInput(List<String> list);
    }
}
