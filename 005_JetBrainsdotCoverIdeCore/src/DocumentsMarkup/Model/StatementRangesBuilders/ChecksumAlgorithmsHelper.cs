/*
 * Reports MD5 as forbidden for checksums only when the runtime allows FIPS-approved algorithms
 * alone.
 */
using System;
using System.Security.Cryptography;
using JetBrains.Metadata.Debug;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders
{
	internal static class ChecksumAlgorithmsHelper
	{
		public static bool IsForbiddenAlgorithm(Guid algorithmId)
		{
			return CryptoConfig.AllowOnlyFipsAlgorithms && 
				   (algorithmId == HashAlgorithms.Md5);
		}
	}
}
