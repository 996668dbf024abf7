/*
 * Tests the registry wrapper under a uniquely named HKCU key. Values are set and read both through
 * a full path ending in the value name and through a key plus a name. Nested keys are created,
 * listed and deleted recursively, and the tests check the exceptions for unknown hives, blank
 * paths and missing keys.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using Torritix.CommandUpdate.Utilities;
using Xunit;

namespace Torritix.CommandUpdate.Tests
{
    /// <summary>
    /// Works under a key of its own in HKCU, removed afterwards. Mono's registry lists subkey
    /// names in lower case, so those are compared ignoring case.
    /// </summary>
    public class SystemRegistryTests : IDisposable
    {
        readonly SystemRegistry _registry = new SystemRegistry();
        /// <summary>
        /// The GUID in "N" format adds 32 hex digits with no hyphens, so repeated runs use separate
        /// keys.
        /// </summary>
        readonly string _key = @"HKCU\Software\TorritixTest" + Guid.NewGuid().ToString("N");

        public void Dispose()
        {
            // Runs after every test; the last test never creates the key, so this also deletes a
            // key that does not exist.
            _registry.DeleteRegKey(_key);
        }

        [Fact]
        public void ValuesAreWrittenReadTypedAndDeletedInBothPathForms()
        {
            _registry.SetRegValue(_key + @"\Name", "text");
            _registry.SetRegValue(_key, "Count", 7, RegistryValueKind.DWord);

            Assert.Equal("text", _registry.GetRegValue(_key + @"\Name"));
            Assert.Equal(7, _registry.GetRegValue(_key, "Count", 0));
            Assert.Equal(RegistryValueKind.String, _registry.GetRegValueType(_key + @"\Name"));
            Assert.Equal(RegistryValueKind.DWord, _registry.GetRegValueType(_key, "Count"));
            Assert.Equal(new[] { "Count", "Name" }, _registry.GetRegKeyValues(_key).OrderBy(n => n));

            _registry.DeleteRegValue(_key + @"\Name");
            // Deleting the same value a second time must not throw.
            _registry.DeleteRegValue(_key + @"\Name");
            // A missing value reads as an empty string when no default is given, and as the given
            // default otherwise, even when the key itself is missing.
            Assert.Equal("", _registry.GetRegValue(_key + @"\Name"));
            Assert.Equal(-1, _registry.GetRegValue(_key, "Name", -1));
            Assert.Equal(-1, _registry.GetRegValue(_key + @"\Missing\Count", -1));
        }

        [Fact]
        public void KeysAreCreatedWithIntermediatesListedAndDeleted()
        {
            _registry.CreateRegKey(_key + @"\Outer\Inner");
            Assert.True(_registry.RegKeyExists(_key + @"\Outer"));
            Assert.Equal(new[] { "Outer" }, _registry.GetRegSubKeys(_key), StringComparer.OrdinalIgnoreCase);

            _registry.DeleteRegKey(_key + @"\Outer");
            // Deleting Outer removes Inner with it but keeps the parent key; the repeated delete
            // below then runs on an absent key.
            Assert.False(_registry.RegKeyExists(_key + @"\Outer\Inner"));
            Assert.True(_registry.RegKeyExists(_key));
            _registry.DeleteRegKey(_key + @"\Outer");
        }

        [Fact]
        public void BadPathsAndMissingKeysThrow()
        {
            Assert.Throws<ArgumentException>(() => _registry.GetRegValue(@"HKXX\Software\Name"));
            Assert.Throws<ArgumentException>(() => _registry.RegKeyExists(" "));
            // Assert.Throws matches the exact type, so a missing key must raise SystemException
            // itself and not a subclass.
            Assert.Throws<SystemException>(() => _registry.GetRegSubKeys(_key + @"\Missing"));
            Assert.Throws<SystemException>(() => _registry.GetRegKeyValues(_key + @"\Missing"));
            Assert.Throws<SystemException>(() => _registry.GetRegValueType(_key + @"\Missing\Name"));
        }
    }
}
