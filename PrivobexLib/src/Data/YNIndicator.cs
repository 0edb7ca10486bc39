namespace Privobex.Data
{
    /// <summary>
    /// A yes/no value stored as the text Y or N.
    /// </summary>
    public readonly struct YNIndicator
    {
        private readonly bool value;

        public YNIndicator(bool value)
        {
            this.value = value;
        }

        public static implicit operator bool(YNIndicator indicator) => indicator.value;

        /// <summary>
        /// Returns null unless the text is Y or N.
        /// </summary>
        public static YNIndicator? TryParse(string text)
        {
            if (text == "Y")
                return new YNIndicator(true);
            if (text == "N")
                return new YNIndicator(false);

            return null;
        }

        public override string ToString() => this.value ? "Y" : "N";
    }
}
