/*
 * Carries a lookup answer: a possibly partial slice of comments, a flag saying whether the comment
 * list is terminated, and a root directory reference that may be null. All fields are set once in
 * the constructor.
 */
namespace Distropine.Layer3 {

// Může obsahovat pouze výřez z komentářů a rootDirRef == null
public class JsonLookupResponse {
	public readonly bool commentsTerminated;
	public readonly JsonComment[] comments;
	public readonly JsonDirectoryRef rootDirRef;

	public JsonLookupResponse(JsonComment[] comments, JsonDirectoryRef rootDirRef, bool commentsTerminated) {
		this.comments = comments;
		this.rootDirRef = rootDirRef;
		this.commentsTerminated = commentsTerminated;
	}

	public override string ToString() {
		// A null comments array is reported as 0 comments.
		return string.Format("{0} comments:{1}, cmtsTerminated=({2}), rootDirRef:[{3}]",
			GetType().Name, comments == null?0: comments.Length, commentsTerminated, rootDirRef);
	}
}

}
