namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Represents a <see cref="IValueValidation{TValue}"/> provider that 
    /// forwards all calls to its inner <see cref="IValueValidation{TValue}"/> instance.
    /// </summary>
    /// <typeparam name="TData">The type of data to validate.</typeparam>
    /// <typeparam name="TParent">The type of parent node.</typeparam>
    public class DelegatingValueValidation<TData, TParent> : ValueValidation<TData, TParent> 
        where TParent : SetupElement
    {
        /// <summary>
        /// Copies the inner validators once at initialization; validators added to Validation after
        /// that are not forwarded.
        /// </summary>
        protected override void OnInitialize()
        {
            if (Validation != null)
            {
                foreach (var validator in Validation.Validators)
                    AddValidator(validator);
            }
        }

        /// <summary>
        /// Gets or sets the validation instance.
        /// </summary>
        public ValueValidation<TData, TParent> Validation
        {
            get; set;
        }
    }
}
