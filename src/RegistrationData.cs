/*
 * A six-field holder with read-only fields for a registration request: email, company name,
 * password, its confirmation, reports and an email proof. RegistrationForm builds one for each
 * call of its request delegate, using strings and a string array for reports, and hands it to
 * ApiClient.PostJson as the body. The members only store and read back the values. Equals,
 * GetHashCode and ToString each visit the six fields in declaration order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace App.Reporting
{
    internal sealed class RegistrationData<T0, T1, T2, T3, T4, T5>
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
        /// Supplied last, after the user-entered fields; RegistrationForm passes the proof string
        /// its request delegate receives.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T5 emailProofField;

        [DebuggerHidden]
        public RegistrationData(T0 email, T1 companyName, T2 password, T3 confirmPassword, T4 reports, T5 emailProof)
        {
            emailField = email;
            companyNameField = companyName;
            passwordField = password;
            confirmPasswordField = confirmPassword;
            reportsField = reports;
            emailProofField = emailProof;
        }

        public T0 email => emailField;

        public T1 companyName => companyNameField;

        public T2 password => passwordField;

        public T3 confirmPassword => confirmPasswordField;

        public T4 reports => reportsField;

        public T5 emailProof => emailProofField;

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
            stringBuilder.Append(reportsField);
            // The proof segment comes last, just before the closing piece from TextTable; the rest
            // of the layout matches RegistrationFields.
            stringBuilder.Append(TextTable.TextEntry1412());
            stringBuilder.Append(emailProofField);
            stringBuilder.Append(TextTable.TextEntry1408());
            return stringBuilder.ToString();
        }

        [DebuggerHidden]
        public override bool Equals(object value)
        {
            // Comparison stops at the first unequal field. For the reports array the default
            // comparer tests reference identity, so two bodies that hold separate arrays with the
            // same entries are unequal.
            var other = value as RegistrationData<T0, T1, T2, T3, T4, T5>;
            return other != null &&
                   EqualityComparer<T0>.Default.Equals(emailField, other.emailField) &&
                   EqualityComparer<T1>.Default.Equals(companyNameField, other.companyNameField) &&
                   EqualityComparer<T2>.Default.Equals(passwordField, other.passwordField) &&
                   EqualityComparer<T3>.Default.Equals(confirmPasswordField, other.confirmPasswordField) &&
                   EqualityComparer<T4>.Default.Equals(reportsField, other.reportsField) &&
                   EqualityComparer<T5>.Default.Equals(emailProofField, other.emailProofField);
        }

        [DebuggerHidden]
        public override int GetHashCode()
        {
            // Uses the same mixing step as the other holders, seeded with a constant of its own.
            // Each field is folded in declaration order, so the order of fields matters to the
            // result, and a null field adds 0.
            var hash = 498642638;
            hash = -1521134295 * hash + EqualityComparer<T0>.Default.GetHashCode(emailField);
            hash = -1521134295 * hash + EqualityComparer<T1>.Default.GetHashCode(companyNameField);
            hash = -1521134295 * hash + EqualityComparer<T2>.Default.GetHashCode(passwordField);
            hash = -1521134295 * hash + EqualityComparer<T3>.Default.GetHashCode(confirmPasswordField);
            hash = -1521134295 * hash + EqualityComparer<T4>.Default.GetHashCode(reportsField);
            hash = -1521134295 * hash + EqualityComparer<T5>.Default.GetHashCode(emailProofField);
            return hash;
        }
    }
}
