using System.Linq;

namespace DordaVio.Toolset.Setups.Favorite
{
    /// <summary>
    /// Interface that manages operation on favorite setups.
    /// </summary>
    public interface IFavoriteSetups
    {
        /// <summary>
        /// Add a setup to the favorite list setup
        /// </summary>
        /// <param name="setupFileName">setup file name</param>
        void Add(string setupFileName);

        /// <summary>
        /// Checks if the setup is present in the favorites
        /// </summary>
        /// <param name="setupFileName">setup file name</param>
        /// <returns>checks for existance</returns>
        bool IsFavorite(string setupFileName);

        /// <summary>
        /// Remove a setup from the favorite list
        /// </summary>
        /// <param name="setupFileName">setup file name</param>
        void Remove(string setupFileName);
    }
}
