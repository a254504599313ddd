namespace com.alrilix.tokencontroller
{

	/// <summary>
	/// Various callback IDs which can be request by the Microapp in various situations.
	/// Also there can be more callbacks which are not listed here, defined in the microapp json_config
	/// 
	/// </summary>
	public class Callback
	{

		/// <summary>
		/// The View (UI) should not process any callback. In this case, there should be no exception chaining with a callback ID.
		/// If the screen status should be changed, it should be only forwarded.
		/// A trivial implementation can do "empty" request processing and respond to a certain request with this callback ID.
		/// </summary>
		public const int NO_CALLBACK = -1;
		/// <summary>
		/// The View (UI) should act in three steps:
		/// #1 Shutdown everything which the TokenController does not take care of; ex: TimerTasks, backup the current Screen.
		/// #2 Call the method TokenController.shutdown() - to release all resources managed in the Microapp.
		/// #3 Exit the application (kill thread, sleep, or other existing method)
		/// </summary>
		public const int QUIT = 0;
		/// <summary>
		/// Values must stay unique; the view switches on these numbers, and microapp configuration
		/// may add further IDs.
		/// </summary>
		public const int HANDLE_STORED_COMMANDS = 1;
		public const int SELECT_NEW_STORAGE = 2;
		public const int UNLOCK = 3;
		public const int SELECT_MAIN_MENU = 4;
		public const int SELECT_CHALLENGE_RESPONSE = 5;
		public const int SELECT_SYNCHRONISE = 6;
		public const int SELECT_SETTINGS_MENU = 7;
		public const int CHANGE_PIN = 8;
		public const int CHECK_FOR_NEW_COMMANDS = 9;
		public const int SELECT_POSTPONE_TOKEN = 10;
		public const int SELECT_ABOUT = 11;
		public const int SELECT_TOKEN_ACTION = 12;
		public const int CREATE_NEW_STORAGE_WITH_EMPTY_PIN = 13;
		public const int START_NORMALLY = 14;
		public const int QUIT_WITHOUT_MESSAGE = 15;
	}

}
