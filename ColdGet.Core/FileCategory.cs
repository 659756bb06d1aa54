/*
 * Declares the file categories as one enumeration, with Video as its default value.
 */
namespace ColdGet.Core;

public enum FileCategory { Video, Music, Documents, Programs, Archives, Images, Other }
