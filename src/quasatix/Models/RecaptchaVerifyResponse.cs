/*
 * Verification response: a success flag, a challenge timestamp string, a hostname and an optional
 * list of error codes.
 */
using System.Collections.Generic;

namespace quasatix.Models
{
    public class RecaptchaVerifyResponse
    {
        public bool Success { get; set; }

        public string? ChallengeTs { get; set; }

        public string? Hostname { get; set; }

        public List<string>? ErrorCodes { get; set; }
    }
}
