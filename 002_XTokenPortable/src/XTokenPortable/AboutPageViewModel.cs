namespace XTokenPortable
{
  using com.alrilix.tokenlib.config;

/// <summary>
/// Text_Copyright_First is set by the caller; every other text is fetched from Translation again on
/// each get.
/// </summary>
public class AboutPageViewModel : ThemeTranslatedViewModel
	{
		public string Text_Copyright_First { get; set; }
		public string Text_Copyright_Second { get { return Translation.t("COPYRIGHT_SECOND"); } }

		public string Title
		{
			get { return Translation.t("TITLE_ABOUT").ToUpper(); }
		}
		public string Button_Eula
		{
			get { return Translation.t("ABOUT_EULA"); }
		}
		public string Button_ThirdParty
		{
			get { return Translation.t("ABOUT_THIRD_PARTY"); }
		}
	}
}
