/*
 * Keeps a static registry of skinned models keyed by lower-cased asset name, and loads each one
 * through the game's content manager with lighting switched on for all its effects. PreLoadModel
 * is the entry point: it refuses a name already registered and otherwise creates and records a
 * prototype. The model itself is loaded only when LoadContent runs, and UnloadContent drops it
 * again.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using XNAnimation;
using XNAnimation.Controllers;
using XNAnimation.Effects;

namespace BulletEngine
{
  public class AnimatedModelPrototype : GameObjectBase
  {
    public static AnimatedModelPrototype PreLoadModel(string modelName, GameBase game)
    {
      modelName = modelName.ToLowerInvariant();
      // Names are compared after lower-casing, so "Hero" and "hero" count as one model. A repeat
      // returns null rather than the prototype already registered.
      foreach (var prototype in s_ModelPrototypes)
        if (modelName == prototype.ModelName)
          return null;

      var modelPrototype = new AnimatedModelPrototype(modelName, game);
      s_ModelPrototypes.AppendWithResize(modelPrototype);
      return modelPrototype;
    }

    public AnimatedModelPrototype(string modelName, GameBase game)
      : base(game)
    {
      ModelName = modelName.ToLowerInvariant();
    }

    public override void Initialize()
    {
      base.Initialize();
    }

    protected override void LoadContent(GraphicsDevice GraphicsDevice)
    {
      m_SkinnedModel = Game.Content.Load<SkinnedModel>(ModelName);

      foreach (var mesh in m_SkinnedModel.Model.Meshes)
        foreach (var effect in mesh.Effects)
        {
          SkinnedModelBasicEffect sme = effect as SkinnedModelBasicEffect;
          sme.EnabledLights = EnabledLights.All;
          sme.LightEnabled = true;
        }

      base.LoadContent(GraphicsDevice);
    }

    protected override void UnloadContent()
    {
      m_SkinnedModel = null;
      base.UnloadContent();
    }

    public readonly string ModelName;

    private SkinnedModel m_SkinnedModel;

    private static PartialArray<AnimatedModelPrototype> s_ModelPrototypes =
        new PartialArray<AnimatedModelPrototype>(32);
  }
}
