/*
 * Supplies a math-channel input that refers to a ConstantKey, and keeps a hidden
 * ConstantRequirement in step with that key and the inherited Quantity. The key is persisted after
 * the base data. The requirement is not persisted: it is rebuilt by each constructor and its Key
 * and Quantity are refreshed after deserialization. OnQuantityChanged copies each later quantity
 * change into it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq.Expressions;
using System.Security.Permissions;
using DordaVio.Toolset.Setups.Constants;

namespace DordaVio.Toolset.Setups.Channels
{
	/// <summary>Value input to a <see cref="MathChannel"/> sourced from a <see cref="ConstantKey"/>.</summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class ConstantMathInputData : VariableQuantityMathInputData
    {
        private const int s_currentVersion = 1;

        private static readonly SmartProperty<ConstantKey, ConstantMathInputData> s_constant;

        /// <summary>
        /// Not serialized; the constructors create it, and Deserialize and OnQuantityChanged keep
        /// its Quantity and Key current.
        /// </summary>
        private static readonly SmartProperty<ConstantRequirement, ConstantMathInputData> s_requirement;

        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
        static ConstantMathInputData()
        {
            var entryExpression = Expression.Parameter(typeof(ConstantMathInputData), "entry");
            var constantExpression =
                Expression.Lambda<Func<ConstantMathInputData, ConstantKey>>(Expression.Property(entryExpression,
                typeof(ConstantMathInputData).GetMethod("get_Constant", Type.EmptyTypes)), entryExpression);

            s_constant = CreateProperty(constantExpression, new ResourceKeyData<ConstantMathInputData, ConstantKey>());
            s_requirement = CreateHiddenProperty(new SmartPropertyData<ConstantMathInputData, ConstantRequirement>());

            s_constant.LinkErrorsFrom(s_requirement);
        }

        internal ConstantMathInputData()
        {
            // The parameterless form leaves the requirement without a key; Deserialize fills it in
            // after reading the constant.
            s_requirement.SetValue(this, new ConstantRequirement(KeyValidation.None, 
                FixedRequirements.None));
        }

        internal ConstantMathInputData(ConstantKey constant)
        {
            s_constant.SetValue(this, constant);

            // A key given at construction is also stored on the requirement, and the quantity
            // constraint is switched on.
            s_requirement.SetValue(this, new ConstantRequirement(KeyValidation.None,
                FixedRequirements.None)
            {
                QuantityConstraintApplies = true, Key = constant
            });
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            int version = reader.ReadInt32();
            if (version > s_currentVersion)
                throw new IOException(PersistenceVersionTooNew);

            // Base data must be read first, because Quantity comes from it and is copied into the
            // requirement two steps later.
            base.Deserialize(reader);
            s_constant.Read(this, reader);
            UpdateQuantityRequirement();               // Need to do this AFTER base.Deserialize()
            // The requirement object is updated in place with the key just read, not replaced.
            s_requirement.GetValue(this).Key = s_constant.GetValue(this);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            writer.Write(s_currentVersion);
            base.Serialize(writer);
            // Only the key is written; the requirement is rebuilt from it and Quantity when the
            // data is read.
            s_constant.Write(this, writer);
        }

        /// <summary>Gets the <see cref="ConstantKey"/> used as input to a <see cref="MathChannel"/>.</summary>
        public ConstantKey Constant
        {
            // Has no setter; the value comes only from the keyed constructor or from Deserialize.
            get { return s_constant.GetValue(this); }
        }

        protected override void OnQuantityChanged(EventArgs e)
        {
            // The base handling runs first, then the requirement picks up the new Quantity.
            base.OnQuantityChanged(e);
            UpdateQuantityRequirement();
        }

        private void UpdateQuantityRequirement()
        {
            s_requirement.GetValue(this).Quantity = Quantity;
        }
    }
}
