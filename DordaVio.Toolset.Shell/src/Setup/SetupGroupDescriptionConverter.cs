/*
 * Turns one setup into the list of group keys that a grouped list view files it under, as a
 * one-way binding converter. Convert adds the Favorites group first when the repository
 * prioritizes favorites and the setup is a favorite that is not an archived version. It then
 * appends whatever keys the subclass's GenerateGroups returns. One subclass returns a single key
 * from a supplied property getter. The other returns each tag key, or NoTags when the setup has
 * none.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace DordaVio.Toolset.Shell.Setup
{
    public abstract class SetupGroupDescriptionConverter : IValueConverter
    {
        private readonly ISetupRepositoryViewModel m_setupRepository;

        protected SetupGroupDescriptionConverter(ISetupRepositoryViewModel setupRepository)
        {
            m_setupRepository = setupRepository ?? throw new ArgumentNullException(nameof(setupRepository));
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var result = new List<object>();
            // Any other value, null included, gives an empty list, so the item is put in no group.
            if (value is ISetupInRepositoryViewModel setup )
            {
                // For example, a non-archived favorite tagged A and B converts to Favorites, A, B,
                // so it shows in three groups.
                if(m_setupRepository.PrioritizeFavorites && setup.IsFavorite && !setup.IsArchivedVersion)
                {
                    result.Add(StandardSetupGroup.Favorites);
                }
                result.AddRange(GenerateGroups(setup));
            }
            return result;
        }

        protected abstract IEnumerable<object> GenerateGroups(ISetupInRepositoryViewModel setup);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public sealed class SetupPropertyGroupDescriptionConverter : SetupGroupDescriptionConverter
    {
        private readonly Func<ISetupInRepositoryViewModel, object> m_getProperty;

        public SetupPropertyGroupDescriptionConverter(ISetupRepositoryViewModel setupRepository, Func<ISetupInRepositoryViewModel, object> getProperty) : base(setupRepository)
        {
            m_getProperty = getProperty;
        }

        protected override IEnumerable<object> GenerateGroups(ISetupInRepositoryViewModel setup)
        {
            // Whatever the getter returns, null included, is the setup's single group key.
            yield return m_getProperty.Invoke(setup);
        }
    }

    public sealed class SetupTagsGroupDescriptionConverter : SetupGroupDescriptionConverter
    {
        public SetupTagsGroupDescriptionConverter(ISetupRepositoryViewModel setupRepository) : base(setupRepository)
        {
        }

        protected override IEnumerable<object> GenerateGroups(ISetupInRepositoryViewModel setup)
        {
            var tags = setup.Tags.Keys;
            var result = new List<object>();
            // A setup with no tags still gets a group, NoTags, instead of vanishing from the
            // grouped view.
            if (tags.Any())
            {
                result.AddRange(tags);
            }
            else
            {
                result.Add(StandardSetupGroup.NoTags);
            }

            return result;
        }
    }
}
