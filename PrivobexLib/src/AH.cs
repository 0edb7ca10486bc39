using System;
using System.Collections.Generic;

namespace Privobex
{
    /// <summary>
    /// Small helpers for expressions.
    /// </summary>
    public static class AH
    {
        /// <summary>
        /// Starts a switch expression: the first case equal to the value gives the result, else the
        /// default; End throws when neither applies.
        /// </summary>
        public static SwitchBuilder<TValue, TResult> Switch<TValue, TResult>(TValue value) => new SwitchBuilder<TValue, TResult>(value);

        /// <summary>
        /// Returns null when the value equals the other value, else the value.
        /// </summary>
        public static string NullIf(string value, string nullValue) => value == nullValue ? null : value;

        public sealed class SwitchBuilder<TValue, TResult>
        {
            private readonly TValue value;
            private bool matched;
            private bool hasDefault;
            private TResult result;
            private TResult defaultResult;

            internal SwitchBuilder(TValue value)
            {
                this.value = value;
            }

            public SwitchBuilder<TValue, TResult> Case(TValue caseValue, TResult caseResult)
            {
                if (!this.matched && EqualityComparer<TValue>.Default.Equals(this.value, caseValue))
                {
                    this.matched = true;
                    this.result = caseResult;
                }

                return this;
            }
            public SwitchBuilder<TValue, TResult> Default(TResult defaultResult)
            {
                this.hasDefault = true;
                this.defaultResult = defaultResult;
                return this;
            }
            public TResult End()
            {
                if (this.matched)
                    return this.result;
                if (this.hasDefault)
                    return this.defaultResult;

                throw new InvalidOperationException("No case matches the value " + this.value + " and there is no default.");
            }
        }
    }
}
