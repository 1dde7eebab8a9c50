/*
 * Checks that folder metadata text becomes a DBoxListing tree through
 * JsonSerializer.DeserializeObject and DBoxListing.FromDictionary, and how the parser treats
 * empty, null and malformed input.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Xunit;

namespace SharpDropBoxClient.Tests
{
    public class ListingTests
    {
        /// <summary>
        /// One folder with two children: a file whose byte count, 5000000000, is beyond int range,
        /// and a subfolder with no contents key; the file's modified value is expected to come back
        /// as the same text.
        /// </summary>
        private const string FolderJson =
            "{\"path\": \"/Photos\", \"is_dir\": true, \"hash\": \"abc\", \"bytes\": 0, \"size\": \"0 bytes\", \"root\": \"dropbox\", " +
            "\"icon\": \"folder\", \"thumb_exists\": false, \"modified\": \"Wed, 01 Jul 2026 10:00:00 GMT\", \"contents\": [" +
            "{\"path\": \"/Photos/a b.jpg\", \"is_dir\": false, \"bytes\": 5000000000, \"size\": \"4.7 GB\", \"thumb_exists\": true, " +
            "\"modified\": \"2026-07-01T10:00:00Z\"}, {\"path\": \"/Photos/Sub\", \"is_dir\": true, \"bytes\": 0}]}";

        [Fact]
        public void MetadataListingParsesThroughJsonSerializerAndDBoxListing()
        {
            var metaData = (IDictionary<string, object>)JsonSerializer.DeserializeObject(FolderJson);
            var listing = DBoxListing.FromDictionary(metaData);

            Assert.True(listing.IsDirectory);
            Assert.Equal("abc", listing.Hash);
            Assert.Equal("Photos", listing.Name);
            Assert.Equal(2, listing.Contents.Count);
            var photo = listing.Contents[0];
            Assert.Equal("a b.jpg", photo.Name);
            // The 5000000000 bytes must be read as a long, not cut down to an int.
            Assert.Equal(5000000000L, photo.SizeInBytes);
            Assert.True(photo.ThumbnailExists);
            Assert.Equal("2026-07-01T10:00:00Z", photo.LastModified);
            Assert.True(listing.Contents[1].IsDirectory);
            // A child without a contents key gets null Contents, not an empty list.
            Assert.Null(listing.Contents[1].Contents);

            // Round trip: the parsed dictionary is serialized and parsed again, and the child's
            // full path must come through unchanged.
            var again = (IDictionary<string, object>)JsonSerializer.DeserializeObject(JsonSerializer.SerializeObject(metaData));
            Assert.Equal("/Photos/Sub", DBoxListing.FromDictionary(again).Contents[1].FullPath);
        }

        [Fact]
        public void EmptyTextGivesAnEmptyListingAndBadJsonThrows()
        {
            // Empty text gives null, and FromDictionary on the null result still returns a
            // listing, one whose Contents is null.
            Assert.Null(JsonSerializer.DeserializeObject(""));
            Assert.Null(DBoxListing.FromDictionary((IDictionary<string, object>)JsonSerializer.DeserializeObject(null)).Contents);
            // Arrays come back as JsonArray with numbers as double.
            Assert.Equal(1.5, JsonSerializer.DeserializeObject("[1.5]") is JsonArray array ? array[0] : null);
            // A cut-off object and text trailing after a complete object both throw some
            // JsonException type.
            Assert.ThrowsAny<JsonException>(() => JsonSerializer.DeserializeObject("{\"path\": "));
            Assert.ThrowsAny<JsonException>(() => JsonSerializer.DeserializeObject("{} trailing"));
        }
    }
}
