/*
 * Checks the input rules of AccountService (e-mail, password and name) and how it keeps the
 * signed-in username. Every service shares one memory storage, and the login test uses a fake
 * server whose answer depends on the password argument.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Common;
using Common.Services;
using Common.Services.Interfaces;
using Tests.Fakes;
using Xunit;

namespace Tests.Rules
{
    public class AccountServiceTests
    {
        private readonly MemoryStorage _storage = new MemoryStorage();

        private AccountService NewService(ICommunicationService server = null)
        {
            return new AccountService(server, _storage);
        }

        /// <summary>
        /// Rejected cases include no domain, a domain without a dot, two dots in a row, empty and
        /// null.
        /// </summary>
        [Theory]
        [InlineData("anna@example.com", true)]
        [InlineData("Anna.Maria+chat@mail.example.org", true)]
        [InlineData("bob@", false)]
        [InlineData("bob@example", false)]
        [InlineData("a..b@example.com", false)]
        [InlineData("", false)]
        [InlineData(null, false)]
        public void IsValidEmail(string email, bool valid)
        {
            Assert.Equal(valid, NewService().IsValidEmail(email));
        }

        /// <summary>
        /// Only 8 to 16 characters mixing letters and digits pass. Letters only, digits only, 7 or
        /// 17 characters and null fail.
        /// </summary>
        [Theory]
        [InlineData("abcdef12", true)]
        [InlineData("1234567890abcdef", true)]
        [InlineData("abcdefgh", false)]
        [InlineData("12345678", false)]
        [InlineData("abc1234", false)]
        [InlineData("1234567890abcdefg", false)]
        [InlineData(null, false)]
        public void IsValidPassword(string password, bool valid)
        {
            Assert.Equal(valid, NewService().IsValidPassword(password));
        }

        /// <summary>
        /// Accented letters and digits with spaces are accepted. An apostrophe, whitespace alone
        /// and null are not.
        /// </summary>
        [Theory]
        [InlineData("Anna Maria", true)]
        [InlineData("Zoë 2", true)]
        [InlineData("O'Neil", false)]
        [InlineData("   ", false)]
        [InlineData(null, false)]
        public void IsValidName(string name, bool valid)
        {
            Assert.Equal(valid, NewService().IsValidName(name));
        }

        [Fact]
        public async Task KeepsTheSignedInUsernameTrimmedAndLowerCased()
        {
            // The fake login succeeds only when the second argument is "secret12".
            var server = Fake<ICommunicationService>.Of(new Dictionary<string, Func<object[], object>>
            {
                { "LoginAsync", args => Task.FromResult(new CommunicationMessage<MyInfoCommunicationModel> { Success = (string)args[1] == "secret12" }) }
            });
            var service = NewService(server);
            Assert.Null(service.GetCurrentAccount().Username);

            await service.LoginAsync(" Anna@Example.COM ", "wrong123");
            Assert.Null(service.GetCurrentAccount().Username);
            await service.LoginAsync(" Anna@Example.COM ", "secret12");
            Assert.Equal("anna@example.com", service.GetCurrentAccount().Username);

            // A value written straight into storage is also returned trimmed and lower-cased.
            _storage.Set("username", " Bob@Example.com ");
            Assert.Equal("bob@example.com", service.GetCurrentAccount().Username);

            // Logout clears both the stored username and the session e-mail.
            service.SessionEmail = "bob@example.com";
            service.Logout();
            Assert.Null(service.GetCurrentAccount().Username);
            Assert.Null(service.SessionEmail);
        }
    }
}
