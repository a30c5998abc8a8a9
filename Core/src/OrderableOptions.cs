namespace Core
{
	/// <summary>
	/// The choice rules of a product's option group, and what its rows keep in their tags.
	/// </summary>
	public class OrderableOptions
	{
		public enum OptionChoiceType
		{
			mand_one_only,
			opt_to_max,
			mand_min_to_max,
			mand_singlevalue
		}

		public class ChkOptionGroupTag
		{
			public Node.Orderable.Option node;
			public OptionChoiceType choiceType;
			public int minChoices;
			public int maxChoices;
		}

		public class ChkOptionItemTag
		{
			public Node.Orderable node;
			public bool isChecked;
			// When the row was ticked, so that the oldest tick can give way to a new one.
			public double msSinceMidnight;
		}
	}
}
