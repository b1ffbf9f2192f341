/*
 * Lists the three outcomes of a guardrail check: allow, warn or block.
 */
using System;

namespace RevitOps.Core.Models.ModelHealth
{
    /// <summary>
    /// Action taken by a guardrail check.
    /// </summary>
    public enum GuardrailAction
    {
        Allow,
        Warn,
        Block
    }
}
