using System.Collections.Generic;
using Syrivan.Smart.Common;
using Xunit;

namespace Syrivan.Tests.Common
{
    public class ViewModelBaseTests
    {
        private class NameViewModel : ViewModelBase
        {
            private string name;

            public string Name
            {
                get => name;
                set => SetProperty(ref name, value);
            }
        }

        [Fact]
        public void SetPropertyRaisesOnlyForAChangedValue()
        {
            var viewModel = new NameViewModel();
            var raised = new List<string>();
            viewModel.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);

            viewModel.Name = "Hall";
            viewModel.Name = "Hall";

            Assert.Equal(new[] { nameof(NameViewModel.Name) }, raised);
        }
    }
}
