using DordaVio.Toolset.ViewModels;
using Qualefen.UI;
using Xunit;

namespace DordaVio.Toolset.Tests
{
    public class CommandTests
    {
        [Fact]
        public void ACommandCanExecuteOnlyWhileItsConditionHolds()
        {
            bool allowed = false;
            int runs = 0;
            var command = new SimpleCommand(() => runs++, () => allowed);

            Assert.False(command.CanExecute(null));
            command.Execute(null);
            Assert.Equal(0, runs);

            allowed = true;
            Assert.True(command.CanExecute(null));
            command.Execute(null);
            Assert.Equal(1, runs);
        }

        [Fact]
        public void DisablingAParameterlessCommandRaisesCanExecuteChanged()
        {
            var command = new ParameterlessCommand(() => { });
            int changes = 0;
            command.CanExecuteChanged += (sender, e) => changes++;

            command.IsExecuteDisabled = true;
            command.IsExecuteDisabled = true;

            Assert.Equal(1, changes);
            Assert.False(command.CanExecute(null));
        }
    }
}
