using System;
namespace Intel.DigitalFence
{
    /// <summary>
    /// The interface placed allows a more open-ended capability
    /// within the DE software.  By having a presumed context, a
    /// user may customize reaction to any context.Condition and (for
    /// example) trigger specific actions on an audio system or lighting
    /// control system, etc.
    /// </summary>
    public class Context
    {
        [Serializable]
        public enum SecurityCondition : int
        {
            /// <summary>
            /// Values are implicit: Safe is 0 and Unsafe is 1, so a default or zero-initialized
            /// condition reads as Safe.
            /// </summary>
            Safe,
            Unsafe
        }

        public Context.SecurityCondition ZoneSecurityCondition
        {
            get;
            set;
        }

        public Context(Context.SecurityCondition condition)
        {
            ZoneSecurityCondition = condition;
        }

        // Override the default “ToString()” method for meaningful logging.
        // If you add more SecurityCondition types, this method should be used
        // to return a meaningful message for log file condition logging.
        public override String ToString()
        {
            // Yields the member name, such as "Unsafe"; an undefined value prints as its number.
            return ZoneSecurityCondition.ToString();
        }
    }

}
