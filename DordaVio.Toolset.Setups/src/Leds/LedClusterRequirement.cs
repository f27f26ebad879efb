/*
 * A requirement that a key resolve to an LED cluster, with two optional extra checks: the
 * cluster's category and a list of colours it must support. Validation starts from the base
 * results and stops with one error on a category mismatch. Otherwise it adds one error for each
 * missing colour. Persistence writes a version, then the base data, then the category, the
 * constraint flag and the colours, and reading follows the same order. Edits to the colour list
 * trigger revalidation once the element is initialized.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Media;
using DordaVio.Toolset.Setups.Validators;

namespace DordaVio.Toolset.Setups.Leds {
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class LedClusterRequirement : ResourceRequirement<LedCluster> {
        /// <summary>
        /// These three properties are built in the static constructor, where the category and its
        /// flag each get a callback that calls OnChanged.
        /// </summary>
        private static readonly SmartProperty<Guid, LedClusterRequirement> s_category;
        private static readonly SmartProperty<bool, LedClusterRequirement> s_categoryConstraintApplies;
        private static readonly SmartProperty<LedClusterRequirementColorCollection, LedClusterRequirement> s_colors;

        /// <summary>
        /// Deserialize rejects only newer revisions, so a stream at this revision or older is read.
        /// </summary>
        private const int s_currentVersion = 1;

        /// <summary>
        /// The category starts as Guid.Empty with its constraint off, so by default clusters of any
        /// category match.
        /// </summary>
        public LedClusterRequirement(KeyValidation validation, FixedRequirements fixedRequirements)
            : base(UsageRestrictions.None, validation, fixedRequirements) {
            s_category.SetValue(this, Guid.Empty);
            s_categoryConstraintApplies.SetValue(this, false);
            // OnColorsChanged is passed to the collection so that edits to the required colours
            // can trigger revalidation.
            s_colors.SetValue(this, new LedClusterRequirementColorCollection(OnColorsChanged));
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader) {
            int revision = reader.ReadInt32();
            // For example, a stored revision of 2 throws IOException, while a stored revision of 1
            // is read on.
            if (revision > s_currentVersion) {
                throw new IOException(PersistenceVersionTooNew);
            }
            base.Deserialize(reader);
            // Read order must match the write order in Serialize: category, then constraint flag,
            // then colours.
            s_category.Read(this, reader);
            s_categoryConstraintApplies.Read(this, reader);
            s_colors.Read(this, reader);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer) {
            // The version goes first because Deserialize reads it before anything else.
            writer.Write(s_currentVersion);
            base.Serialize(writer);
            s_category.Write(this, writer);
            s_categoryConstraintApplies.Write(this, writer);
            s_colors.Write(this, writer);
        }

        public Guid Category {
            get { return s_category.GetValue(this); }
            set {
                // A read-only requirement refuses the change before any value or undo state is
                // touched.
                if (IsReadOnly) {
                    throw new NotEditableException();
                }
                // Assigning Category always turns the constraint on, even when the value is
                // unchanged but the constraint was off.
                if (Category != value || !CategoryConstraintApplies) {
                    // Category and the flag are set under one undo token so the two changes are
                    // grouped. For example, setting the current Category while the flag is off
                    // still enters here and turns the flag on.
                    using (GetUndoToken(LedsResources.UndoToken_SetClusterCategory)) {
                        s_category.SetValue(this, value);
                        s_categoryConstraintApplies.SetValue(this, true);
                    }
                }
            }
        }

        public bool CategoryConstraintApplies {
            get { return s_categoryConstraintApplies.GetValue(this); }
            set {
                if (IsReadOnly) {
                    throw new NotEditableException();
                }
                // Clearing this flag keeps the stored Category but stops it being checked.
                s_categoryConstraintApplies.SetValue(this, value);
            }
        }

        /// <summary>
        /// The key is stored in the base ResourceKey and read back through a cast to LedClusterKey.
        /// </summary>
        public LedClusterKey Key {
            get { return (LedClusterKey)ResourceKey; }
            set { ResourceKey = value; }
        }

        public LedClusterRequirementColorCollection Colors {
            get { return s_colors.GetValue(this); }
        }

        /// <summary>
        /// Changes before initialization are not revalidated.
        /// </summary>
        private void OnColorsChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e) {
            if (HasBeenInitialized) {
                Setup.Revalidate(this);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override string GetWrongResourceTypeErrorMessage(Resource resource) {
            // The message is formatted with the current culture and the resource's name.
            return string.Format(CultureInfo.CurrentCulture, LedsResources.ResourceIsNotAnLedCluster, resource.Name);
        }

        public override IEnumerable<ValidationResult> ValidateResource(Resource resource) {
            // The base results are copied into a list so that category and colour errors can be
            // added to them.
            var baseValidationResults = new List<ValidationResult>(base.ValidateResource(resource));

            // A resource that is not an LedCluster gets only the base results here.
            var ledCluster = resource as LedCluster;
            if (ledCluster != null) {
                // A category mismatch returns at once, so colour errors are reported only for
                // clusters of the right category.
                if (CategoryConstraintApplies && ledCluster.Category != Category) {
                    baseValidationResults.Add(new ValidationResult(Parent,
                        string.Format(CultureInfo.CurrentCulture, LedsResources.WrongClusterCategory, ledCluster.Name),
                        ValidationSeverity.Error));
                    return baseValidationResults;
                }
                // Each required colour the cluster lacks gives its own error.
                var missingColors = Colors.Except(ledCluster.SupportedColors);
                foreach (var color in missingColors) {
                    baseValidationResults.Add(new ValidationResult(Parent,
                        string.Format(CultureInfo.CurrentCulture, LedsResources.ColorNotSupported, color.ToString(CultureInfo.CurrentCulture), ledCluster.Name),
                        ValidationSeverity.Error));
                }
            }

            return baseValidationResults;
        }

        protected override string GetResourceTypeDisplayName() {
            // The display name comes from the LedClusterKey type, not from this requirement.
            return ResourceKey.GetTypeDisplayName(typeof (LedClusterKey));
        }

        static LedClusterRequirement() {
            // Each property is created from a getter expression naming its public accessor,
            // together with data describing how it is persisted.
            Expression<Func<LedClusterRequirement, Guid>> getter = requirement => requirement.Category;
            // Any change of the category raises OnChanged with empty event arguments.
            Action<LedClusterRequirement, Guid> raiseChanged = (requirement, clusterCategory) => requirement.OnChanged(EventArgs.Empty);
            var categoryData = new PersistedGuidData<LedClusterRequirement>(raiseChanged);
            s_category = SetupElement.CreateProperty(getter, categoryData);

            Expression<Func<LedClusterRequirement, bool>> clusterCategoryConstraintApplies = requirement => requirement.CategoryConstraintApplies;
            Action<LedClusterRequirement, bool> raiseCategoryConstraintApplyChanged = (requirement, clusterCategoryConstraintApplies) => requirement.OnChanged(EventArgs.Empty);
            var categoryConstraintApplyData = new PersistedBooleanData<LedClusterRequirement>(raiseCategoryConstraintApplyChanged);
            s_categoryConstraintApplies = SetupElement.CreateProperty(clusterCategoryConstraintApplies, categoryConstraintApplyData);

            // Required colours must be unique within the list.
            var listValidator = new ListValidation<Color, LedClusterRequirement>(new[] { new AllUniqueValidator<Color, Color, LedClusterRequirement>(color => color, LedsResources.PatternNamesNotUnique), });
            Expression<Func<LedClusterRequirement, LedClusterRequirementColorCollection>> colorsGetter = requirement => requirement.Colors;
            // The colour list is persisted as a collection and checked by the list validator
            // above.
            var colorsData = new PersistedCollectionData<LedClusterRequirement, LedClusterRequirementColorCollection, Color>(listValidator);
            s_colors = SetupElement.CreateProperty(colorsGetter, colorsData);
        }
    }
}
