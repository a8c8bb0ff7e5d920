namespace SolbeTec.Resources.AssetsUsed;

//A bit like GMProject, but only referencing assets from the project to reach the projects in question.
//
// * GMSC omits fields we didn't need
//
// * We keep fields in their normal CamelCase format
// * No parent asset necessarily  -- there's no guarantee it's important, just whether it's referenced.
//
//Used to read configs for tools like the sprite packer.
public record ListOfProjectsAndAssetsUsed(ProjectAndAssetsUsed[] projects);
