/*
 * Defines a polynomial math function whose coefficients sit in a collection stored through a
 * static SmartProperty, which is validated so that orders are unique and at least one coefficient
 * exists. Each coefficient's OrderChanged event triggers revalidation. BuildEvaluationTree turns
 * the coefficients into a nested multiply/add tree over the resolved key input channel.
 * Serialization writes a version number, then the base data, then the coefficients, and
 * Deserialize reads them back in that same order.
 */
using DordaVio.Calibration;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Validators;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;


namespace DordaVio.Toolset.Setups.Functions
{
	/// <summary>
	/// A math function that computes the value of a N-th degree polynomial
	/// </summary>
	/// <remarks>
	/// In the general cases, a polynomial function takes the form of the following:
	/// </remarks>
	/// <example>
	/// y = A + Bx + C(x ^ 2) + D(x ^ 3) + ...
	/// </example>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
	public sealed class CoefficientsFunction : MathFunction
	{
		#region Private Read-Only Fields

		private const int s_currentVersion = 1;
		/// <summary>
		/// One descriptor is shared by all instances, and each instance's collection is stored and
		/// fetched through SetValue and GetValue with this.
		/// </summary>
		private static readonly SmartProperty<CoefficientCollection, CoefficientsFunction> s_coefficients;

		#endregion

		#region Constructors

		static CoefficientsFunction()
		{
			ParameterExpression functionInput = Expression.Parameter(typeof(CoefficientsFunction), "function");
			// The lambda reads the Coefficients getter by reflection, and the persisted collection
			// data attaches CoefficientValidation to every collection it manages.
			s_coefficients = CreateProperty(
				Expression.Lambda<Func<CoefficientsFunction, CoefficientCollection>>(
					Expression.Property(functionInput, typeof(CoefficientsFunction).GetMethod("get_Coefficients")),
						functionInput), new PersistedCollectionData<CoefficientsFunction, CoefficientCollection, Coefficient>(new CoefficientValidation()));
		}

		internal CoefficientsFunction(Func<ChannelKey> getKeyInput)
			: base(getKeyInput)
		{
			s_coefficients.SetValue(this, new CoefficientCollection());

			// Seeding one coefficient of order 1 lets a new function pass the minimum-count
			// validator at once.
			Coefficients.Add(1);
		}

		#endregion

		#region Private Nested Classes

		private sealed class CoefficientValidation : ListValidation<Coefficient, CoefficientsFunction>
		{
			public CoefficientValidation()
			{
				AddValidator(new AllUniqueValidator<Coefficient, int, CoefficientsFunction>(coefficient => coefficient.Order, FunctionsResources.PolynomialFunctionCoefficentOrdersNotUnique));

				AddValidator(new MinimumItemCountValidator<Coefficient, CoefficientsFunction>(1, FunctionsResources.TooFewPolynomialCoefficents));

				// Each coefficient gets at most one handler, tracked in ChangeHandlers, so that
				// editing an order re-runs the uniqueness check for its function.
				AddChangeHandler = (coefficient, function) =>                {
					if (!ChangeHandlers.ContainsKey(coefficient))
					{
						EventHandler handler = (sender, args) => Revalidate(function);

						coefficient.OrderChanged += handler;

						ChangeHandlers.Add(coefficient, handler);
					}
				};
				// This removes the handler recorded in ChangeHandlers so a removed coefficient no
				// longer triggers revalidation.
				RemoveChangeHandler = (coefficient, function) =>                {
												EventHandler handler;
												if (ChangeHandlers.TryGetValue(coefficient, out handler))
												{
													coefficient.OrderChanged -= handler;

													ChangeHandlers.Remove(coefficient);
												}
				}; 
			}
		}

		#endregion

		/// <summary>
		/// Gets the set of coefficients in this function
		/// </summary>
		public CoefficientCollection Coefficients { get { return s_coefficients.GetValue(this); } }

		/// <summary>
		/// Indicates whether the function uses registers
		/// </summary>
		public override bool UsesRegisters() { return false; }

		/// <summary>
		/// Builds the function evaluation tree
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Caller to dispose of returned object")]
		protected override MathNode BuildEvaluationTree()
		{
			var keyInput = GetKeyInput();

			ChannelNode input = new ChannelNode { Name = keyInput.Name };

			Channel resource = Setup.ResolveResource(keyInput) as Channel;
			if (resource != null)
			{
				input.DataType = resource.DataType.AsTypeCode();
			}
			else
			{
				// A key input that does not resolve to a Channel cannot supply a data type, so the
				// tree cannot be built.
				throw new NotSupportedException();
			}

			// Values form a dense array indexed by order, and orders that are absent stay 0. For
			// example, orders 0 and 2 with values 3 and 5 give [3, 0, 5].
			double[] values = new double[0];

			foreach(Coefficient coefficient in Coefficients)
			{
				if (coefficient.Order >= values.Length)
				{
					Array.Resize(ref values, coefficient.Order + 1);
				}

				values[coefficient.Order] = coefficient.Value;
			}


			MathNode tree = null;

			bool first = true;

			// This applies Horner's scheme from the highest order down. For [3, 0, 5] the tree is
			// 5, then x*5+0, then x*(x*5+0)+3, which equals 5x²+3. The tree stays null only when
			// there are no coefficients.
			foreach(double value in Enumerable.Reverse(values))
			{
				ConstNode val = new ConstNode(value);
				if (first)
				{
					tree = val;
					first = false;
				}
				else
				{
					tree = new BinaryNode(input, tree, MathOperator.Multiply);
					tree = new BinaryNode(val, tree, MathOperator.Plus);
				}
			}

			return tree;
		}

		protected override string GetUriTypeName() { return "Polynomial"; }

		protected override void OnValidate()
		{
			base.OnValidate();

			// After validation, every property raises a change notification.
			OnAllPropertiesChanged();
		}

		#region ISetupElement Implementations

		/// <summary>
		/// Reads properties from the persistence system
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		protected override void Deserialize(BinaryReader reader)
		{
			Int32 version = reader.ReadInt32();
			// Older or equal versions are accepted; only newer ones are rejected.
			if (version > s_currentVersion)
			{
				throw new IOException(SetupElement.PersistenceVersionTooNew);
			}

			base.Deserialize(reader);

			s_coefficients.Read(this, reader);
		}

		/// <summary>
		/// Writes properties to the persistence system
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		protected override void Serialize(BinaryWriter writer)
		{
			// The write order must match the read order in Deserialize: version, base data, then
			// coefficients.
			writer.Write(s_currentVersion);

			base.Serialize(writer);

			s_coefficients.Write(this, writer);
		}

		#endregion
	}
}
