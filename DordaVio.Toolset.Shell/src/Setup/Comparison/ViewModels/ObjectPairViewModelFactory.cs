using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace DordaVio.Toolset.Shell.Setup.Comparison.ViewModels
{
    /// <summary>
    /// Pairs the child objects of two report objects: children with the same identifier (or, lacking one, the same
    /// name) form one pair; a child found on one side only forms a one-sided pair. The setup's nodes become
    /// <see cref="NodePairViewModel"/>s, the children of a node <see cref="ChildPairViewModel"/>s.
    /// </summary>
    public sealed class ObjectPairViewModelFactory : IObjectPairViewModelFactory
    {
        private const string s_nodes = "Nodes";
        private const string s_identifier = "Identifier";
        private const string s_name = "Name";

        private ObjectPairViewModelFactory()
        {
        }

        public static IObjectPairViewModelFactory Instance { get; } = new ObjectPairViewModelFactory();

        public IEnumerable<IObjectPairViewModel> Create(ISetupComparisonViewModel setupComparisonViewModel, string childrenPropertyName,
            JObject sourceObject, JObject targetObject)
        {
            if (setupComparisonViewModel == null)
                throw new ArgumentNullException(nameof(setupComparisonViewModel));

            List<JObject> sourceChildren = GetChildren(sourceObject, childrenPropertyName);
            List<JObject> targetChildren = GetChildren(targetObject, childrenPropertyName);

            var pairs = new List<IObjectPairViewModel>();
            foreach (JObject source in sourceChildren)
            {
                JObject target = targetChildren.FirstOrDefault(candidate => KeyOf(candidate) == KeyOf(source));
                if (target != null)
                    targetChildren.Remove(target);
                pairs.Add(CreatePair(setupComparisonViewModel, childrenPropertyName, source, target));
            }

            foreach (JObject target in targetChildren)
            {
                pairs.Add(CreatePair(setupComparisonViewModel, childrenPropertyName, null, target));
            }

            return pairs;
        }

        private IObjectPairViewModel CreatePair(ISetupComparisonViewModel setupComparisonViewModel, string childrenPropertyName, JObject source, JObject target)
        {
            if (childrenPropertyName == s_nodes)
                return new NodePairViewModel(setupComparisonViewModel, source, target, this, PropertyPairViewModelFactory.Instance);

            JToken name = source?[s_name] ?? target?[s_name];
            return new ChildPairViewModel(setupComparisonViewModel, source, target, name, this, PropertyPairViewModelFactory.Instance);
        }

        private static List<JObject> GetChildren(JObject parent, string childrenPropertyName)
        {
            return (parent?[childrenPropertyName] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
        }

        private static string KeyOf(JObject child)
        {
            return (string)(child[s_identifier] ?? child[s_name]);
        }
    }
}
