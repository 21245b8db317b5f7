/*
 * A named response list type with no added members or behavior.
 */
namespace Brarovo.Integration.Publisher {
	public class ResponsesList : SaveableList<PublisherResponse> {
	}
}
