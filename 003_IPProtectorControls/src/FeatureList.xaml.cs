/*
 * A WPF user control that exposes a bindable list of Feature objects through a registered
 * dependency property, plus header text held in the L_Header label.
 */
using IPProtectorControls.Objects;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace IPProtectorControls
{
    /// <summary>
    /// Interaction logic for FeatureList.xaml
    /// </summary>
    public partial class FeatureList : UserControl
    {
        public static readonly DependencyProperty FeaturesProperty =
            DependencyProperty.Register("Features", typeof(List<Feature>), typeof(FeatureList));

        public List<Feature> Features
        {
            get { return (List<Feature>)(GetValue(FeaturesProperty)); }
            set { SetValue(FeaturesProperty, value); }
        }

        public string Header
        {
            // Header has no field of its own; it reads and writes the label's content, so the
            // getter returns the label's current text.
            get { return L_Header.Content.ToString(); }
            set { L_Header.Content = value; }
        }

        public FeatureList()
        {
            InitializeComponent();
        }
    }
}
