/*
 * Four generic holders with read-only fields: an email with a state and a code, the registration
 * fields without a proof, an email with a wait value and a connector version, and an email with a
 * challenge id and a code. Each stores its constructor arguments unchanged, exposes them through
 * lowercase properties, and follows one pattern. ToString joins TextTable pieces with the field
 * values, Equals compares the fields one by one with default comparers, and GetHashCode folds the
 * same fields into a seeded hash. All four open their text with the same TextTable piece and close
 * it with the same piece.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace App.Reporting
{
    internal sealed class EmailStateCode<T0, T1, T2>
    {
        /// <summary>
        /// Debugger views show only the properties; the backing fields here and in every holder
        /// below are hidden.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T0 emailField;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T1 stateField;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T2 codeField;

        /// <summary>
        /// Arguments are stored as given, with no checks. Nulls are kept and flow into Equals,
        /// GetHashCode and ToString.
        /// </summary>
        [DebuggerHidden]
        public EmailStateCode(T0 email, T1 state, T2 code)
        {
            emailField = email;
            stateField = state;
            codeField = code;
        }

        public T0 email => emailField;

        public T1 state => stateField;

        public T2 code => codeField;

        [DebuggerHidden]
        public override string ToString()
        {
            var stringBuilder = new System.Text.StringBuilder();
            // Appending a generic field goes through the object overload. A null field writes
            // nothing, and any other value writes its own ToString text.
            stringBuilder.Append(TextTable.TextEntry1406());
            stringBuilder.Append(emailField);
            stringBuilder.Append(TextTable.TextEntry1413());
            stringBuilder.Append(stateField);
            // The piece before the code is the same one EmailChallenge uses before its code.
            stringBuilder.Append(TextTable.TextEntry1414());
            stringBuilder.Append(codeField);
            stringBuilder.Append(TextTable.TextEntry1408());
            return stringBuilder.ToString();
        }

        [DebuggerHidden]
        public override bool Equals(object value)
        {
            // Equality needs the exact same closed type, so an EmailChallenge holding identical
            // values is still unequal because the cast fails.
            var other = value as EmailStateCode<T0, T1, T2>;
            return other != null &&
                   EqualityComparer<T0>.Default.Equals(emailField, other.emailField) &&
                   EqualityComparer<T1>.Default.Equals(stateField, other.stateField) &&
                   EqualityComparer<T2>.Default.Equals(codeField, other.codeField);
        }

        [DebuggerHidden]
        public override int GetHashCode()
        {
            // Each holder uses its own seed, so equal values in different holder types start from
            // different points. A null field adds 0 through the default comparer.
            var hash = -52578256;
            hash = -1521134295 * hash + EqualityComparer<T0>.Default.GetHashCode(emailField);
            hash = -1521134295 * hash + EqualityComparer<T1>.Default.GetHashCode(stateField);
            hash = -1521134295 * hash + EqualityComparer<T2>.Default.GetHashCode(codeField);
            return hash;
        }
    }

    /// <summary>
    /// Has the same five fields, in the same order, as RegistrationData without the email proof;
    /// instances of the two types never compare equal.
    /// </summary>
    internal sealed class RegistrationFields<T0, T1, T2, T3, T4>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T0 emailField;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T1 companyNameField;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T2 passwordField;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T3 confirmPasswordField;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T4 reportsField;

        /// <summary>
        /// Values are stored as given, with no checks. Nulls are allowed and compare equal to other
        /// nulls.
        /// </summary>
        [DebuggerHidden]
        public RegistrationFields(T0 email, T1 companyName, T2 password, T3 confirmPassword, T4 reports)
        {
            emailField = email;
            companyNameField = companyName;
            passwordField = password;
            confirmPasswordField = confirmPassword;
            reportsField = reports;
        }

        public T0 email => emailField;

        public T1 companyName => companyNameField;

        public T2 password => passwordField;

        public T3 confirmPassword => confirmPasswordField;

        public T4 reports => reportsField;

        [DebuggerHidden]
        public override string ToString()
        {
            var stringBuilder = new System.Text.StringBuilder();
            stringBuilder.Append(TextTable.TextEntry1406());
            stringBuilder.Append(emailField);
            stringBuilder.Append(TextTable.TextEntry1409());
            stringBuilder.Append(companyNameField);
            stringBuilder.Append(TextTable.TextEntry1410());
            stringBuilder.Append(passwordField);
            stringBuilder.Append(TextTable.TextEntry1411());
            stringBuilder.Append(confirmPasswordField);
            stringBuilder.Append(TextTable.TextEntry1407());
            // Reports use the same preceding separator as in EmailReportsPair. An array prints as
            // its type name, not as its entries.
            stringBuilder.Append(reportsField);
            stringBuilder.Append(TextTable.TextEntry1408());
            return stringBuilder.ToString();
        }

        [DebuggerHidden]
        public override bool Equals(object value)
        {
            var other = value as RegistrationFields<T0, T1, T2, T3, T4>;
            // As in RegistrationData, a reports array is compared by reference, so only the same
            // array instance matches.
            return other != null &&
                   EqualityComparer<T0>.Default.Equals(emailField, other.emailField) &&
                   EqualityComparer<T1>.Default.Equals(companyNameField, other.companyNameField) &&
                   EqualityComparer<T2>.Default.Equals(passwordField, other.passwordField) &&
                   EqualityComparer<T3>.Default.Equals(confirmPasswordField, other.confirmPasswordField) &&
                   EqualityComparer<T4>.Default.Equals(reportsField, other.reportsField);
        }

        [DebuggerHidden]
        public override int GetHashCode()
        {
            // Fields are folded in their declaration order; changing that order changes every hash
            // but not equality.
            var hash = 1309773958;
            hash = -1521134295 * hash + EqualityComparer<T0>.Default.GetHashCode(emailField);
            hash = -1521134295 * hash + EqualityComparer<T1>.Default.GetHashCode(companyNameField);
            hash = -1521134295 * hash + EqualityComparer<T2>.Default.GetHashCode(passwordField);
            hash = -1521134295 * hash + EqualityComparer<T3>.Default.GetHashCode(confirmPasswordField);
            hash = -1521134295 * hash + EqualityComparer<T4>.Default.GetHashCode(reportsField);
            return hash;
        }
    }

    /// <summary>
    /// Holds an email with a wait value and a connector version. T1 is generic, so nothing here
    /// fixes the wait value's type.
    /// </summary>
    internal sealed class EmailWaitConnector<T0, T1, T2>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T0 emailField;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T1 waitMsField;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T2 connectorVersionField;

        [DebuggerHidden]
        public EmailWaitConnector(T0 email, T1 waitMs, T2 connectorVersion)
        {
            emailField = email;
            waitMsField = waitMs;
            connectorVersionField = connectorVersion;
        }

        public T0 email => emailField;

        public T1 waitMs => waitMsField;

        public T2 connectorVersion => connectorVersionField;

        [DebuggerHidden]
        public override string ToString()
        {
            var stringBuilder = new System.Text.StringBuilder();
            stringBuilder.Append(TextTable.TextEntry1406());
            stringBuilder.Append(emailField);
            stringBuilder.Append(TextTable.TextEntry1415());
            stringBuilder.Append(waitMsField);
            stringBuilder.Append(TextTable.TextEntry1416());
            stringBuilder.Append(connectorVersionField);
            stringBuilder.Append(TextTable.TextEntry1408());
            return stringBuilder.ToString();
        }

        [DebuggerHidden]
        public override bool Equals(object value)
        {
            var other = value as EmailWaitConnector<T0, T1, T2>;
            // Stops at the first unequal field, checking the email before the other two.
            return other != null &&
                   EqualityComparer<T0>.Default.Equals(emailField, other.emailField) &&
                   EqualityComparer<T1>.Default.Equals(waitMsField, other.waitMsField) &&
                   EqualityComparer<T2>.Default.Equals(connectorVersionField, other.connectorVersionField);
        }

        [DebuggerHidden]
        public override int GetHashCode()
        {
            var hash = 1466997025;
            hash = -1521134295 * hash + EqualityComparer<T0>.Default.GetHashCode(emailField);
            hash = -1521134295 * hash + EqualityComparer<T1>.Default.GetHashCode(waitMsField);
            // The three fields are folded as email, wait, connector version. With all three null,
            // the result is a fixed value that depends only on the seed.
            hash = -1521134295 * hash + EqualityComparer<T2>.Default.GetHashCode(connectorVersionField);
            return hash;
        }
    }

    /// <summary>
    /// Shaped like EmailStateCode, with a challenge id in place of the state; the two types never
    /// compare equal to each other.
    /// </summary>
    internal sealed class EmailChallenge<T0, T1, T2>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T0 emailField;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T1 challengeIdField;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T2 codeField;

        /// <summary>
        /// Stored exactly as passed; a null challenge id or code is kept and hashes as 0.
        /// </summary>
        [DebuggerHidden]
        public EmailChallenge(T0 email, T1 challengeId, T2 code)
        {
            emailField = email;
            challengeIdField = challengeId;
            codeField = code;
        }

        public T0 email => emailField;

        public T1 challengeId => challengeIdField;

        public T2 code => codeField;

        [DebuggerHidden]
        public override string ToString()
        {
            var stringBuilder = new System.Text.StringBuilder();
            stringBuilder.Append(TextTable.TextEntry1406());
            stringBuilder.Append(emailField);
            // Only the separator before the second field differs from EmailStateCode's text; the
            // prefix, the code separator and the suffix are shared.
            stringBuilder.Append(TextTable.TextEntry1417());
            stringBuilder.Append(challengeIdField);
            stringBuilder.Append(TextTable.TextEntry1414());
            stringBuilder.Append(codeField);
            stringBuilder.Append(TextTable.TextEntry1408());
            return stringBuilder.ToString();
        }

        [DebuggerHidden]
        public override bool Equals(object value)
        {
            var other = value as EmailChallenge<T0, T1, T2>;
            return other != null &&
                   EqualityComparer<T0>.Default.Equals(emailField, other.emailField) &&
                   EqualityComparer<T1>.Default.Equals(challengeIdField, other.challengeIdField) &&
                   EqualityComparer<T2>.Default.Equals(codeField, other.codeField);
        }

        [DebuggerHidden]
        public override int GetHashCode()
        {
            // Seeded differently from EmailStateCode, so equal field values in the two types start
            // from different points.
            var hash = 1341204030;
            hash = -1521134295 * hash + EqualityComparer<T0>.Default.GetHashCode(emailField);
            hash = -1521134295 * hash + EqualityComparer<T1>.Default.GetHashCode(challengeIdField);
            hash = -1521134295 * hash + EqualityComparer<T2>.Default.GetHashCode(codeField);
            return hash;
        }
    }
}
