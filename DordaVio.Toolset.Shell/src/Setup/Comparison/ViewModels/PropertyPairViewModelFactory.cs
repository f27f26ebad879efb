using Newtonsoft.Json.Linq;
using DordaVio.Toolset.Setups.Comparison;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DordaVio.Toolset.Shell.Setup.Comparison.ViewModels
{
  /// <summary>
  /// Automatically creates view models based on a source and target object
  /// </summary>
  public class PropertyPairViewModelFactory : IPropertyPairViewModelFactory
  {
    #region Fields

    private const string s_children = "Children";
    private const string s_identifier = "Identifier";
    private const string s_entries = "Entries";
    private static readonly Lazy<IPropertyPairViewModelFactory> s_instance = new Lazy<IPropertyPairViewModelFactory>(() => { return new PropertyPairViewModelFactory(); });

    #endregion Fields

    #region Constructors

    private PropertyPairViewModelFactory()
    {
    }

    #endregion Constructors

    #region Properties

    public static IPropertyPairViewModelFactory Instance
    {
      get { return s_instance.Value; }
    }

    #endregion Properties

    #region Methods

    /// <summary>
    /// Merges the properties of two objects by walking both in sorted name order, producing one row
    /// per distinct name except Children and Identifier, which are skipped. Either side may be
    /// null, but not both. Duplicate names cannot occur since a JObject holds unique keys.
    /// </summary>
    public IEnumerable<IPropertyPairViewModel> Create(JObject sourceObject, JObject targetObject)
    {
      #region Pre-condition checks

      if (sourceObject == null && targetObject == null)
      {
        throw new NotSupportedException("source and target cannot both be null.");
      }

      #endregion Pre-condition checks

      var viewModels = new List<IPropertyPairViewModel>();

      var canTraverseSource = false;
      var canTraverseTarget = false;

      IEnumerator<JProperty> sourceEnurmerator = null;
      if (sourceObject != null)
      {
        // Our object is not null, get the properties
        sourceEnurmerator = sourceObject.Properties().Where(p => !p.Name.Equals(s_children, StringComparison.Ordinal) && !p.Name.Equals(s_identifier, StringComparison.Ordinal)).OrderBy(p => p.Name, StringComparer.Ordinal).GetEnumerator();
        // MoveNext primes the enumerator; false here means the object has no comparable
        // properties.
        canTraverseSource = sourceEnurmerator.MoveNext();
      }

      IEnumerator<JProperty> targetEnumerator = null;
      if (targetObject != null)
      {
        // Our object is not null, get the properties
        targetEnumerator = targetObject.Properties().Where(p => !p.Name.Equals(s_children, StringComparison.Ordinal) && !p.Name.Equals(s_identifier, StringComparison.Ordinal)).OrderBy(p => p.Name, StringComparer.Ordinal).GetEnumerator();
        canTraverseTarget = targetEnumerator.MoveNext();
      }

      // Loop calling the right implementation based on if
      // we have either of the source and target values or both
      while (canTraverseTarget || canTraverseSource)
      {
        var sourcePropertyName = sourceEnurmerator != null && canTraverseSource ? sourceEnurmerator.Current.Name : null;
        var targetPropertyName = targetEnumerator != null && canTraverseTarget ? targetEnumerator.Current.Name : null;

        // Our outcome to create view models
        // It will be all dependent on weather we have a source object
        // and a target object. We need this because our naming also
        // stipulates a list sorting so we need to get upsertion order
        // regardless weather it exists or not.
        int outcome = 0;
        // A missing source name forces a positive outcome so the target item is emitted on its
        // own.
        outcome = sourcePropertyName != null ? outcome : 1;
        // Applied after the source check, so when both names are null the result is -1; the loop
        // condition keeps that case from being reached.
        outcome = targetPropertyName != null ? outcome : -1;

        if (outcome == 0)
        {
          // We have a matching property name in source and target
          // This would be the case where we either have a modified item
          // or an unmodified item
          outcome = string.Compare(sourcePropertyName, targetPropertyName, StringComparison.Ordinal);
        }

        // Initialize our view model if our object can be created
        PropertyPairViewModel pairModel = null;

        if (outcome == 0)
        {
          // We have matching property names
          var sourceValue = JTokenValueHelper.ConvertToValue(sourceEnurmerator.Current.Value);
          var targetValue = JTokenValueHelper.ConvertToValue(targetEnumerator.Current.Value);
          // State is decided from the raw tokens rather than the converted values, so formatting
          // differences in the converted form do not affect it.
          var state = JToken.DeepEquals(sourceEnurmerator.Current.Value, targetEnumerator.Current.Value) ? SetupComparisonState.NoDifferences : SetupComparisonState.Differences;

          // This is a special case, we need to enumerate this object into
          // the view model.
          if (sourcePropertyName == s_entries)
          {
            var sourceDictionary = sourceValue as ReportDictionary;
            var targetDictionary = targetValue as ReportDictionary;
            // If either value does not convert to a ReportDictionary, a null reaches the helper;
            // when both are null it throws NotSupportedException.
            CreatePropertyViewModelsFromReportDictionary(viewModels, sourceDictionary, targetDictionary);
          }
          else
          {
            pairModel = new PropertyPairViewModel(sourcePropertyName, sourceValue, targetValue, state);
          }

          // Advance our pointers
          canTraverseSource = sourceEnurmerator.MoveNext();
          // Both sides advance together on a match, so each name produces exactly one row.
          canTraverseTarget = targetEnumerator.MoveNext();
        }
        else if (outcome < 0)
        {
          // Our target is greater than our source
          // As our results are in the possibility we have target only, deleted items
          // we then need to create a view model from the source only
          var sourceValue = JTokenValueHelper.ConvertToValue(sourceEnurmerator.Current.Value);

          // This is a special case, we need to enumerate this object into
          // the view model.
          if (sourcePropertyName == s_entries)
          {
            var sourceDictionary = sourceValue as ReportDictionary;
            CreatePropertyViewModelsFromReportDictionary(viewModels, sourceDictionary, null);
          }
          else
          {
            pairModel = new PropertyPairViewModel(sourcePropertyName, sourceValue, null, SetupComparisonState.OnlyExistsInSource);
          }

          // Enumerate our source collection
          canTraverseSource = sourceEnurmerator.MoveNext();
        }
        else if (outcome > 0)
        {
          // Our source is greater than our target
          // As our results are in the possibility we have source only, upsertion
          // of items, we then need to create a view model from the target only
          var targetValue = JTokenValueHelper.ConvertToValue(targetEnumerator.Current.Value);

          // This is a special case, we need to enumerate this object into
          // the view model.
          if (targetPropertyName == s_entries)
          {
            var targetDictionary = targetValue as ReportDictionary;
            CreatePropertyViewModelsFromReportDictionary(viewModels, null, targetDictionary);
          }
          else
          {
            pairModel = new PropertyPairViewModel(targetPropertyName, null, targetValue, SetupComparisonState.OnlyExistsInTarget);
          }

          // Enumerate our target collection
          canTraverseTarget = targetEnumerator.MoveNext();
        }

        if (pairModel != null)
        {
          // Add our view model to our outputed collection
          viewModels.Add(pairModel);
        }
      }

      return viewModels;
    }

    /// <summary>
    /// Same sorted merge as Create, applied to report entries and appended to the shared list, so
    /// entry rows appear at the point where Entries falls in the property order.
    /// </summary>
    private static void CreatePropertyViewModelsFromReportDictionary(List<IPropertyPairViewModel> viewModels, ReportDictionary sourceDictionary, ReportDictionary targetDictionary)
    {
      #region Pre-condition checks

      if (sourceDictionary == null && targetDictionary == null)
      {
        throw new NotSupportedException("source and target cannot both be null.");
      }

      #endregion Pre-condition checks

      // Natural ordering puts "Item2" before "Item10"; the merge below uses the same comparer so
      // sort and comparison agree.
      var keyComparer = Comparer<string>.Create(CaseSensitiveNaturalStringComparer.Instance.Compare);

      IEnumerator<KeyValuePair<string, string>> sourceEnumerator = null;
      bool canTraverseSource = false;

      // Allow traversing our source
      if (sourceDictionary != null)
      {
        sourceEnumerator = sourceDictionary.OrderBy(e => e.Key, keyComparer).GetEnumerator();
        canTraverseSource = sourceEnumerator.MoveNext();
      }

      IEnumerator<KeyValuePair<string, string>> targetEnumerator = null;
      bool canTraverseTarget = false;

      // Allow traversing our target
      if (targetDictionary != null)
      {
        targetEnumerator = targetDictionary.OrderBy(e => e.Key, keyComparer).GetEnumerator();
        canTraverseTarget = targetEnumerator.MoveNext();
      }

      while (canTraverseTarget || canTraverseSource)
      {
        var sourceKey = sourceEnumerator != null && canTraverseSource ? sourceEnumerator.Current.Key : null;
        var targetKey = targetEnumerator != null && canTraverseTarget ? targetEnumerator.Current.Key : null;

        // Our outcome to create view models
        // It will be all dependent on weather we have a source object
        // and a target object. We need this because our naming also
        // stipulates a list sorting so we need to get upsertion order
        // regardless weather it exists or not.
        int outcome = 0;
        outcome = sourceKey != null ? outcome : 1;
        outcome = targetKey != null ? outcome : -1;

        if (outcome == 0)
        {
          // We have a matching property name in source and target
          // This would be the case where we either have a modified item
          // or an unmodified item
          outcome = CaseSensitiveNaturalStringComparer.Instance.Compare(sourceKey, targetKey);
        }

        // Initialize our view model if our object can be created
        PropertyPairViewModel pairModel = null;

        if (outcome == 0)
        {
          // We have matching entries in source and target
          var state = JToken.DeepEquals(sourceEnumerator.Current.Value, targetEnumerator.Current.Value) ? SetupComparisonState.NoDifferences : SetupComparisonState.Differences;
          pairModel = new PropertyPairViewModel(sourceKey, sourceEnumerator.Current.Value, targetEnumerator.Current.Value, state);

          // Advance our pointers
          canTraverseSource = sourceEnumerator.MoveNext();
          canTraverseTarget = targetEnumerator.MoveNext();
        }
        else if (outcome < 0)
        {
          // Our target is greater than our source
          // As our results are in the possibility we have target only, deleted items
          // we then need to add a view model just from the source
          pairModel = new PropertyPairViewModel(sourceKey, sourceEnumerator.Current.Value, null, SetupComparisonState.OnlyExistsInSource);

          // Enumerate our source collection
          canTraverseSource = sourceEnumerator.MoveNext();
        }
        else if (outcome > 0)
        {
          // Our source is greater than our target
          // As our results are in the possibility we have source only, upsertion
          // of items, we then need to create a view model from the target only
          pairModel = new PropertyPairViewModel(targetKey, null, targetEnumerator.Current.Value, SetupComparisonState.OnlyExistsInTarget);

          // Enumerate our target collection
          canTraverseTarget = targetEnumerator.MoveNext();
        }

        if (pairModel != null)
        {
          // Add our view model to our outputed collection
          viewModels.Add(pairModel);
        }
      }
    }

    #endregion Methods
  }
}
