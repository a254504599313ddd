using System;
using System.Collections.Generic;
using System.Linq;
using com.alrilix.tokenlib.commands.json;
using com.alrilix.tokenlib.utils;

namespace com.alrilix.tokenlib.pta
{
	public class NotificationChecker
	{
        /// <summary>
        /// Returns normally only if every check passes. The first mismatch throws UtilException.
        /// </summary>
        public static void ChallengeTest(string alrilixData, string notificationBody)
		{
            //checks challenges of the notification against alrilixData

			//esadata
			List<object> myChallengeValues = ((Dictionary<object, object>)new JSONParser().parse(alrilixData)[0]).Values.ToList();

			//notification
			//split to lines with both types line endings
			var challenges = notificationBody.Split(new char[] { '\r', '\n' });

			//first line is identicon
			if (challenges.Length > 0)
			{
                // The first line must equal the identicon computed from alrilixData.
                string identicon = challenges[0];
                string shouldBe = PtaChallengeData.generateIdenticon(alrilixData);
                if (identicon != shouldBe)
				{
					throw new UtilException($"Invalid identicon in push notification, expecting: {shouldBe}, found: {identicon}");
				}
			}

			//rest of lines contain challenges
			const int skipLinesNotification = 1;
			// Only the identicon line is skipped. With CRLF endings the empty strings between
			// '\r' and '\n' pass the check below.
			int skipLines = skipLinesNotification;
			foreach (string challenge in challenges)
			{
				if (skipLines-- > 0)
					continue;

				//split parameters
				var parameters = challenge.Split('/');
				// Each '/'-separated piece must match a value of the first JSON object, compared
				// as strings. Empty pieces are ignored, so an empty line passes.
				foreach (var p in parameters)
				{
					string trimmed = p.Trim();
					if (trimmed.Length <= 0)
						continue;

					//check that it is present in challenges data
                    if (!myChallengeValues.Select(q => q.ToString()).Contains(trimmed))
					{
						throw new UtilException($"Incomplete challenge, missing value: '{trimmed}'");
					}
				}
			}
		}

	}
}
