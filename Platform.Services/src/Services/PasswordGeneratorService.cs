using Platform.DependencyInjection;

using System;
using System.Collections.Generic;
using System.Text;

namespace Platform.Services
{
    [Singleton]
    public class PasswordGeneratorService : IPasswordGeneratorService
    {
        private const string PASSWORD_CHARS_LCASE = "abcdefgjkmnpqrstwxyz";
        private const string PASSWORD_CHARS_UCASE = "ABCDEFGHJKLMNPQRSTWXYZ";
        private const string PASSWORD_CHARS_NUMERIC = "23456789";
        private const string PASSWORD_CHARS_SPECIAL = "*$-+?_&=!%{}/";

        private readonly IRandomService        RandomService;

        public PasswordGeneratorService(IRandomService randomService)
        {
            this.RandomService = randomService;
        }

        public string Generate(int minLength = 4, int maxLength = 4, int minNumeric = 4, int minSpecial = 0, int minUpper = 0, int minLower = 0, int unique = 1)
        {
            // Length comes from Next(min, max); whether maxLength itself can be drawn depends on
            // IRandomService, so with equal bounds the length is exactly that value.
            int           length  = RandomService.Next(minLength, maxLength);
            List<char>    used    = new List<char>();
            StringBuilder response = new StringBuilder();

            String validChars = PASSWORD_CHARS_LCASE + PASSWORD_CHARS_UCASE + PASSWORD_CHARS_NUMERIC + PASSWORD_CHARS_SPECIAL;

            while (length > 0)
            {
                List<char> next = new List<char>();

                // if we have room for all possible values, push everything
                if (length > minNumeric + minSpecial + minUpper + minLower)
                {
                    next.AddRange(validChars);
                }
                else
                {
                    // if we have been requested a minumin of any particular caharacter
                    // type, push the value now
                    if (minNumeric > 0)
                    {
                        next.AddRange(PASSWORD_CHARS_NUMERIC);
                    }

                    if (minSpecial > 0)
                    {
                        next.AddRange(PASSWORD_CHARS_SPECIAL);
                    }

                    if (minUpper > 0)
                    {
                        next.AddRange(PASSWORD_CHARS_UCASE);
                    }

                    if (minLower > 0)
                    {
                        next.AddRange(PASSWORD_CHARS_LCASE);
                    }
                }

                // If we are close to the end, remove any unique characters
                // that may allow us to draw the same character twice.
                if (length <= unique)
                {
                    foreach (char used_char in used)
                    {
                        if (next.Contains(used_char))
                        {
                            next.Remove(used_char);
                        }
                    }
                }

                // Reached when every owed class is exhausted by the used list, or when all
                // minimums are zero but the slots left do not exceed them.
                if (next.Count == 0)
                {
                    throw new ApplicationException("Unale to fulfill password requirements");
                }

                // Lets get a random character from our rules
                char picked = next[RandomService.Next(0, next.Count - 1)];
                response.Append(picked);
                length--;

                // Keep our constraints in check since the next one is always
                // the one that would cause a break first
                if (PASSWORD_CHARS_LCASE.IndexOf(picked) != -1 && minLower > 0)
                {
                    minLower--;
                }

                if (PASSWORD_CHARS_UCASE.IndexOf(picked) != -1 && minUpper > 0)
                {
                    minUpper--;
                }

                if (PASSWORD_CHARS_SPECIAL.IndexOf(picked) != -1 && minSpecial > 0)
                {
                    minSpecial--;
                }

                if (PASSWORD_CHARS_NUMERIC.IndexOf(picked) != -1 && minNumeric > 0)
                {
                    minNumeric--;
                }

                // If this is only suppost to have unique values (unique > 0)
                // and this is our first time doing it, add it to our
                // blacklist so we don't pick it again
                if (!used.Contains(picked) && unique > 0)
                {
                    used.Add(picked);
                    unique--;
                }
            }

            return response.ToString();
        }
    }
}
