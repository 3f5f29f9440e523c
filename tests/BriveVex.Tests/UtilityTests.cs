/*
 * Tests that text survives a round trip through the Base64 extensions, that non-Base64 input
 * decodes to null, and that CopyFrom fills a fresh Address from another.
 */
using System;
using BRASALIX.Models;
using Web.Utility;
using Xunit;

namespace BriveVex.Tests
{
    /// <summary>
    /// The web utilities: Base64 text and copying an object's properties.
    /// </summary>
    public class UtilityTests
    {
        [Fact]
        public void Base64DecodesTextAndGivesNullForOtherInput()
        {
            Assert.Equal("Ann Lee", "Ann Lee".EncryptToBase64().DecryptFromBase64());
            // The space and '!' are not Base64 characters, so the test expects null here rather
            // than an exception.
            Assert.Null("not base64!".DecryptFromBase64());
        }

        [Fact]
        public void CopyFromCopiesNullableValues()
        {
            var copy = new Address();
            copy.CopyFrom(new Address { UserId = Seed.UserId, Street = "9 Canal St" });
            // Joining both properties into one string lets a single assertion check that UserId
            // and Street were both copied.
            Assert.Equal(Seed.UserId + " 9 Canal St", copy.UserId + " " + copy.Street);
        }
    }
}
