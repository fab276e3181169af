using System.Collections.Generic;
using IPProtectorControls.Objects;
using Xunit;

namespace IPProtector.Tests
{
    public class FeatureTests
    {
        [Fact]
        public void AStateChangeRefreshesTheRowAndAnUpdateHandlerGetsTheFeature()
        {
            Feature feature = new Feature(0, "Concealing your IP address");
            List<string> changed = new List<string>();
            feature.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            object updated = null;
            feature.OnUpdate += sender => updated = sender;

            feature.CurrentState = Feature.FeatureState.NOT_AVAILABLE;
            feature.Update();

            Assert.Equal(new[] { "ImageSource", "Fcolor", "BaseTitle", "PostTitle" }, changed);
            Assert.Equal("#797979", feature.Fcolor);
            Assert.Same(feature, updated);
        }
    }
}
