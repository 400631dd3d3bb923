/*
 * Two generic holders with read-only fields: one pairs an email with a reports value and one holds
 * only an email. Each gives value equality, a matching hash and a text form. Each constructor
 * stores its arguments unchanged, and the lowercase properties return them. Equals, GetHashCode
 * and ToString all walk the same fields in the same order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace App.Reporting
{
    internal sealed class EmailReportsPair<T0, T1>
    {
        /// <summary>
        /// Hidden from the debugger's variable view so only the properties show; the same holds for
        /// every field in this file.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T0 emailField;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T1 reportsField;

        [DebuggerHidden]
        public EmailReportsPair(T0 email, T1 reports)
        {
            emailField = email;
            reportsField = reports;
        }

        public T0 email => emailField;

        public T1 reports => reportsField;

        [DebuggerHidden]
        public override string ToString()
        {
            var stringBuilder = new System.Text.StringBuilder();
            // Text pieces from TextTable wrap and separate the fields.
            // StringBuilder.Append(object) writes nothing for a null field, and writes the type
            // name for an array such as a string array.
            stringBuilder.Append(TextTable.TextEntry1406());
            stringBuilder.Append(emailField);
            stringBuilder.Append(TextTable.TextEntry1407());
            stringBuilder.Append(reportsField);
            stringBuilder.Append(TextTable.TextEntry1408());
            return stringBuilder.ToString();
        }

        [DebuggerHidden]
        public override bool Equals(object value)
        {
            // The as cast yields null for any other type, including this class with different type
            // arguments, so those compare unequal.
            var other = value as EmailReportsPair<T0, T1>;
            return other != null &&
                   EqualityComparer<T0>.Default.Equals(emailField, other.emailField) &&
                   EqualityComparer<T1>.Default.Equals(reportsField, other.reportsField);
        }

        [DebuggerHidden]
        public override int GetHashCode()
        {
            // Each field is mixed in as hash = -1521134295 * hash + fieldHash. The arithmetic wraps
            // on overflow in the default unchecked context. Objects that are equal give equal
            // hashes because both use the same comparers.
            var hash = 122400028;
            hash = -1521134295 * hash + EqualityComparer<T0>.Default.GetHashCode(emailField);
            hash = -1521134295 * hash + EqualityComparer<T1>.Default.GetHashCode(reportsField);
            return hash;
        }
    }

    internal sealed class EmailOnly<T0>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T0 emailField;

        [DebuggerHidden]
        public EmailOnly(T0 email)
        {
            emailField = email;
        }

        public T0 email => emailField;

        [DebuggerHidden]
        public override string ToString()
        {
            var stringBuilder = new System.Text.StringBuilder();
            stringBuilder.Append(TextTable.TextEntry1406());
            stringBuilder.Append(emailField);
            stringBuilder.Append(TextTable.TextEntry1408());
            return stringBuilder.ToString();
        }

        [DebuggerHidden]
        public override bool Equals(object value)
        {
            // Equality rests only on the email, compared with the default comparer for T0, so two
            // null emails are equal.
            var other = value as EmailOnly<T0>;
            return other != null && EqualityComparer<T0>.Default.Equals(emailField, other.emailField);
        }

        [DebuggerHidden]
        public override int GetHashCode()
        {
            var hash = -574392068;
            hash = -1521134295 * hash + EqualityComparer<T0>.Default.GetHashCode(emailField);
            return hash;
        }
    }
}
