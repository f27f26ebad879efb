/*
 * Adapts an alarm qualifier for a resource picker. The qualifier's source type decides which key
 * type may be chosen (ResourceType) and which channels qualify (Filter). UpdateSourceType
 * recomputes both at construction and whenever the qualifier raises SourceTypeChanged, then
 * announces them together with the two condition flags. Main conditions get a hidden remove
 * button, decided once in the constructor.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows;

using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Alarms;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.SystemStatuses;
using DordaVio.Toolset.ViewModels;


namespace DordaVio.Toolset.Setups.ViewModels.Nodes
{
	[System.Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
	public sealed class AlarmQualifierViewModel : NotifyPropertyChangedBase
	{
		#region Constructor / Destructor

		public AlarmQualifierViewModel(AlarmQualifier qualifier)
		{
			if (qualifier == null) throw new ArgumentNullException("qualifier");

			this.Qualifier = qualifier;
			this.Qualifier.SourceTypeChanged += new EventHandler(Qualifier_SourceTypeChanged);

			// These cached args must exist before UpdateSourceType below raises them.
			this.m_isChannelConditionChangedArgs = NotifyPropertyChangedBase.CreatePropertyChangedEventArgs(() => this.IsChannelCondition);
			this.m_isBitFieldConditionChangedArgs = NotifyPropertyChangedBase.CreatePropertyChangedEventArgs(() => this.IsBitFieldCondition);
			// Hidden, unlike Collapsed, keeps the button's layout space in WPF.
			this.RemoveButtonVisibility = qualifier.IsMainCondition ? Visibility.Hidden : Visibility.Visible;

			this.UpdateSourceType();
		}

		#endregion

		#region Qualifier / ResourceType / Filter / RemoveButtonVisibility / IsChannelCondition

		public AlarmQualifier Qualifier { get; private set; }

		public Type ResourceType { get; private set; }

		public ResourceFilter Filter { get; private set; }

		public Visibility RemoveButtonVisibility { get; private set; }

		public bool IsChannelCondition
		{
			get { return this.Qualifier.SourceType == QualifierSourceType.Channel; }
		}

		public bool IsBitFieldCondition
		{
			get { return this.Qualifier.SourceType == QualifierSourceType.BitFieldChannel; }
		}

		private readonly PropertyChangedEventArgs m_isChannelConditionChangedArgs;
		private readonly PropertyChangedEventArgs m_isBitFieldConditionChangedArgs;

		#endregion

		#region Implementation

		private void Qualifier_SourceTypeChanged(object sender, EventArgs e)
		{
			this.UpdateSourceType();
		}

		private void UpdateSourceType()
		{
			// Both channel source types pick ChannelKey and differ only in the filter;
			// SystemStatus picks SystemStatusKey with no filter. Any other source type leaves the
			// previous ResourceType and Filter in place, but the notifications below are still
			// raised.
			switch (this.Qualifier.SourceType)
			{
				case QualifierSourceType.Channel:
					this.ResourceType = typeof(ChannelKey);
					this.Filter = AlarmQualifierViewModel.s_standardChannelFilter;
					break;

				case QualifierSourceType.BitFieldChannel:
					this.ResourceType = typeof(ChannelKey);
					this.Filter = AlarmQualifierViewModel.s_bitFieldChannelFilter;
					break;

				case QualifierSourceType.SystemStatus:
					this.ResourceType = typeof(SystemStatusKey);
					this.Filter = null;
					break;
			}

			this.OnPropertyChanged(new PropertyChangedEventArgs("ResourceType"));
			this.OnPropertyChanged(new PropertyChangedEventArgs("Filter"));
			this.OnPropertyChanged(this.m_isChannelConditionChangedArgs);
			this.OnPropertyChanged(this.m_isBitFieldConditionChangedArgs);
		}

		/// <summary>
		/// Shared by all instances. The standard filter accepts every Channel that is not a
		/// BitFieldChannel and the bit-field filter accepts only BitFieldChannel instances, so
		/// together they split the channels into two disjoint sets.
		/// </summary>
		private static readonly ResourceFilter<Channel> s_standardChannelFilter = new ResourceFilter<Channel>(channel => !(channel is BitFieldChannel));
		private static readonly ResourceFilter<Channel> s_bitFieldChannelFilter = new ResourceFilter<Channel>(channel => channel is BitFieldChannel);

		#endregion
	}
}
