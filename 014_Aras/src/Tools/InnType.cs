/*
 * Lists five value kinds: string, boolean, integer, float and date.
 */
using System;

namespace Aras.Tools
{
    public enum InnType
    {
        String,
        Boolean,
        Integer,
        Float,
        Date
    }
}
