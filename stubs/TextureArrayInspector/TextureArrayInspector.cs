// Stand-in for the TextureArrayInspector editor plug-in; the files import the namespace only.
namespace TextureArrayInspector
{
}
