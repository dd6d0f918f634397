using System ;
using System.Collections.Generic ;
using System.Reflection ;
using UnityEngine ;

namespace VolumetricArmory
{
	// Sparks where a shell meets metal, and now and then on vessels that carry an electric charge. They ride
	// a particle system held still against the ground below while they live, fall under the local gravity
	// and, in an atmosphere, are slowed by drag.
	internal static class HitSparks
		{
		  static GameObject holder ;
		  static ParticleSystem sparks ;
		  static CelestialBody body ;
		  static double lat, lon, alt ;
		  static float lastAt = - 100 ;

		  internal static int Thrown ;
		  internal static int Spat ;

		  internal static bool Throw ( Vector3 at, Vector3 face, Vector3 carried, float caliber, bool big, float now )
			 {
				CelestialBody here = FlightGlobals.currentMainBody ;

				if ( here == null )
				  return false ;
				if ( sparks == null )
				  {
					 if ( holder == null )
						holder = new GameObject ( "Volumetric Armory: sparks" ) ;

					 sparks = Feed.Sparks ( holder.transform ) ;

					 if ( sparks == null )
						return false ;

					 var render = sparks.GetComponent < ParticleSystemRenderer > ( ) ;
					 render.minParticleSize = 0.0025f ;
					 var block = new MaterialPropertyBlock ( ) ;
					 block.SetColor ( "_TintColor" , new Color ( 2 , 2 , 2 , 0.5f ) ) ;
					 render.SetPropertyBlock ( block ) ;
					 // With no body, the first throw anchors, which sets the pull and drag on this
					 // new system.
					 body = null ;
				  }
				// A new anchor is taken only on another body or after 3 s without a throw. The
				// longest a spark lives is 0.8 × 1.4 = 1.12 s, so none is lost by the clear in
				// Anchor.
				if ( body != here || now - lastAt > 3 )
				  Anchor ( here , at ) ;
				// The holder is placed before the frame is read, so the local position and
				// velocity below are taken in the frame the sparks will live in.
				Hold ( ) ;
				lastAt = now ;

				var frame = holder.transform ;
				Vector3 normal = face.sqrMagnitude > 1e-6f ? face.normalized : ( Vector3 ) FlightGlobals.getUpAxis ( here , at ) ;
				// The frame's up is crossed with the normal unless the two lie nearly along each
				// other (|dot| ≥ 0.9). In that case right is used, so the cross never comes out
				// near zero.
				Vector3 tangent = Vector3.Cross ( normal , Mathf.Abs ( Vector3.Dot ( normal , frame.up ) ) < 0.9f ? frame.up : frame.right ).normalized ;
				Vector3 binormal = Vector3.Cross ( normal , tangent ) ;
				float size = Mathf.Clamp ( caliber , 5 , 200 ) ;
				// For a 30 mm shell, size is 30, count 16 and speed 10.6 m/s. Calibres of 5 or
				// less give 6 sparks, and the count reaches its cap of 40 from about 90 mm.
				int count = Mathf.Clamp ( Mathf.RoundToInt ( 4 + 0.4f * size ) , 6 , 40 ) ;
				float speed = 7 + 0.12f * size ;
				float scale = big ? 1.4f : 1 ;
				Vector3 from = frame.InverseTransformPoint ( at + normal * 0.05f ) ;

				for ( int i = 0 ; i < count ; i ++ )
				  {
					 float around = UnityEngine.Random.Range ( 0f , 2 * Mathf.PI ) ;
					 // The part along the normal is 0.1 to 1.1 and the rest lies in the face, so
					 // every spark leaves on the face's side before the carried velocity is added.
					 Vector3 leaving = ( tangent * Mathf.Cos ( around ) + binormal * Mathf.Sin ( around ) + normal * UnityEngine.Random.Range ( 0.1f , 1.1f ) ).normalized ;
					 var spark = new ParticleSystem.EmitParams
								{
								   position = from ,
								   velocity = frame.InverseTransformDirection ( leaving * ( speed * UnityEngine.Random.Range ( 0.4f , 1.6f ) ) + carried ) ,
								   startLifetime = UnityEngine.Random.Range ( 0.15f , 0.8f ) * scale ,
								   startSize = UnityEngine.Random.Range ( 0.04f , 0.09f ) * scale ,
								   startColor = new Color32 ( 255 , 240 , 205 , 255 )
								} ;
					 sparks.Emit ( spark , 1 ) ;
				  }
				return true ;
			 }

		  // Call it every render frame, even a paused one.
		  internal static void Step ( )
			 {
				if ( sparks == null || holder == null || body == null )
				  return ;
				// The held latitude, longitude and altitude mean nothing on another body.
				if ( body != FlightGlobals.currentMainBody )
				  {
					 Forget ( ) ;
					 return ;
				  }
				Hold ( ) ;
			 }

		  internal static void Forget ( )
			 {
				if ( sparks != null )
				  sparks.Clear ( ) ;
				body = null ;
				// Far in the past, so the next throw anchors and the next Crackle looks for
				// vessels at once.
				lastAt = - 100 ;
				crackling.Clear ( ) ;
				lookedAt = - 100 ;
			 }

		  // The place they are held at, and the pull and the air drag there.
		  static void Anchor ( CelestialBody here , Vector3 at )
			 {
				// The held sparks were placed against the old anchor, so they are cleared here;
				// moving the holder to a new spot would carry them along with it.
				sparks.Clear ( ) ;
				body = here ;
				here.GetLatLonAlt ( at , out lat , out lon , out alt ) ;

				double pressure = here.atmosphere ? FlightGlobals.getStaticPressure ( at , here ) : 0 ;
				double density = pressure > 0 ? FlightGlobals.getAtmDensity ( pressure , FlightGlobals.getExternalTemperature ( at , here ) , here ) : 0 ;
				// Density is measured against 1.225 kg/m³ and capped at 8 times that.
				float stir = Mathf.Clamp ( ( float ) ( density / 1.225 ) , 0 , 8 ) ;
				// Below 0.004 there is no drag at all. For example, a density of 0.1 gives stir
				// 0.082 and damp 0.29, so drag 0.1; a density of 1.225 gives damp 1 and drag 0.35.
				float damp = stir < 0.004f ? 0 : Mathf.Clamp ( Mathf.Sqrt ( stir ) , 0.12f , 2.2f ) ;

				var down = sparks.forceOverLifetime ;
				down.enabled = true ;
				// The pull acts in the holder's frame, so it points at the body whatever way the
				// holder faces. Its strength is the gravity at the anchor and stays fixed until
				// the next anchor.
				down.space = ParticleSystemSimulationSpace.Local ;
				down.x = 0 ;
				down.y = - ( float ) FlightGlobals.getGeeForceAtPosition ( at , here ).magnitude ;
				down.z = 0 ;

				var drag = sparks.limitVelocityOverLifetime ;
				drag.enabled = damp > 0 ;
				// The limit is set far above any spark's speed, so only the drag slows them.
				drag.limit = 100000 ;
				drag.dampen = 0 ;
				drag.drag = 0.35f * damp ;
				drag.multiplyDragByParticleSize = false ;
			 }

		  // Vessels with an electric charge on them are looked for four times a second; now and then one of
		  // their parts' colliders gets a spark.
		  static readonly List < Vessel > crackling = new List < Vessel > ( ) ;
		  static float lookedAt = - 100 ;

		  internal static void Crackle ( float now )
			 {
				if ( Bda.Shock == null )
				  return ;
				// Also when the clock has gone back, so a reset time does not stop the search.
				if ( now - lookedAt > 0.25f || now < lookedAt )
				  {
					 lookedAt = now ;
					 crackling.Clear ( ) ;
					 var loaded = FlightGlobals.VesselsLoaded ;
					 for ( int v = 0 ; loaded != null && v < loaded.Count ; v ++ )
						{
						   Vessel vessel = loaded [ v ] ;
						   if ( vessel == null || vessel.rootPart == null )
							 continue ;
						   Transform under = vessel.rootPart.transform ;
						   // Only the root part's direct children are searched for the component.
						   for ( int i = 0 ; i < under.childCount ; i ++ )
							 {
								if ( under.GetChild ( i ).GetComponent ( Bda.Shock ) != null )
								  {
									 crackling.Add ( vessel ) ;
									 break ;
								  }
							 }
						}
				  }
				for ( int i = 0 ; i < crackling.Count ; i ++ )
				  {
					 Vessel vessel = crackling [ i ] ;
					 if ( vessel == null || vessel.parts == null || vessel.parts.Count == 0 )
						continue ;
					 // For example, 20 parts give 7 sparks a second, about 0.12 a frame at 60 fps.
					 // The rate is never below 3 and reaches 10 from 32 parts.
					 float chance = Mathf.Clamp ( 2f + 0.25f * vessel.parts.Count , 3 , 10 ) ;
					 if ( UnityEngine.Random.value > chance * Time.deltaTime )
						continue ;
					 Part part = vessel.parts [ UnityEngine.Random.Range ( 0 , vessel.parts.Count ) ] ;
					 Collider col = part != null ? part.collider : null ;
					 if ( col == null || ! col.enabled )
						continue ;
					 var mesh = col as MeshCollider ;
					 // ClosestPoint works only on box, sphere, capsule and convex mesh colliders,
					 // so concave meshes are skipped.
					 if ( mesh != null && ! mesh.convex )
						continue ;
					 Bounds box = col.bounds ;
					 // The point lies at least 1 m beyond the half-diagonal of the bounds, so it
					 // is outside the collider. The closest point is then on its surface, and away
					 // − on points out of it.
					 Vector3 away = box.center + UnityEngine.Random.onUnitSphere * ( box.extents.magnitude + 1 ) ;
					 Vector3 on = col.ClosestPoint ( away ) ;
					 Vector3 face = away - on ;
					 // A zero gap means the point was not outside the collider, so there is no
					 // face to throw from.
					 if ( face.sqrMagnitude < 1e-6f )
						continue ;
					 Vector3 carried = part.Rigidbody != null ? part.Rigidbody.velocity + ( Vector3 ) Krakensbane.GetFrameVelocity ( ) : Vector3.zero ;
					 if ( Throw ( on , face , carried , UnityEngine.Random.Range ( 5f , 12f ) , false , now ) )
						Spat ++ ;
				  }
			 }

		  // How fast the part at this point is moving, or nothing when there is none.
		  static readonly Collider [ ] touched = new Collider [ 8 ] ;

		  internal static Vector3 Carried ( Vector3 at )
			 {
				// Only layer 0 is searched, within 0.4 m, and at most 8 colliders are seen. The
				// first part with a rigidbody is taken, not the nearest.
				int n = Physics.OverlapSphereNonAlloc ( at , 0.4f , touched , 1 , QueryTriggerInteraction.Ignore ) ;
				for ( int i = 0 ; i < n ; i ++ )
				  {
					 Collider c = touched [ i ] ;
					 var p = c != null ? c.GetComponentInParent < Part > ( ) : null ;
					 if ( p != null && p.Rigidbody != null )
						return p.Rigidbody.velocity + ( Vector3 ) Krakensbane.GetFrameVelocity ( ) ;
				  }
				return Vector3.zero ;
			 }

		  static void Hold ( )
			 {
				// The spot is worked out again from latitude, longitude and altitude each time, so
				// the holder stays with the ground as the body turns and the world's origin
				// shifts.
				Vector3d at = body.GetWorldSurfacePosition ( lat , lon , alt ) ;
				Vector3 up = ( at - body.position ).normalized ;
				// The holder's local y is turned to point up, away from the body's centre; the
				// force set in Anchor pulls along local -y.
				holder.transform.SetPositionAndRotation ( at , Quaternion.FromToRotation ( Vector3.up , up ) ) ;
			 }
		}

	// BD's splashes where a round meets the sea, swapped for stand-ins while Natural Ocean draws the sea; the
	// sea then gets a splash of its own, sized by the energy of the round that hit it. Also foam laid where
	// shells run under the water.
	internal static class Splashes
		{
		  static FXMonger monger ;
		  static GameObject[] stock , ours ;
		  static bool mongered , taken ;
		  static Transform shelf ;
		  static bool looked ;
		  static MethodInfo splash , struck , waterAt , spout , mark , spotOf ;
		  static PropertyInfo drawn ;
		  internal static int Ours , Left , Stock ;

		  // The energy, in joules, from which a hit is a whole blow on the sea.
		  const float Whole = 1.5e6f ;

		  // The nearest round looked at (squared) and how many were, for the last report.
		  static float nearest ;
		  static int seenRounds ;

		  static bool failedOnce ;
		  internal static int Running , Laid ;
		  internal static float Deepest ;
		  internal static Vector3 LastAt ;
		  internal static Vector3d FirstLaid , LastLaid ;
		  internal static CelestialBody LaidOn ;
		  internal static int Boiling , Trailing ;

		  // From Natural Ocean: found by name once, and again after the splashes are put back.
		  internal static string Last = "" ;
		  internal static string Why = "" ;

		  static void LookForSea ( )
			 {
				if ( looked )
				  return ;
				// Set first, so a search that finds nothing is not repeated on every call.
				looked = true ;
				spotOf = null ;
				mark = null ;
				// Cleared first, so nothing is left from an earlier search.
				spout = waterAt = struck = splash = null ;
				drawn = null ;
				foreach ( var assembly in AppDomain.CurrentDomain.GetAssemblies ( ) )
				  {
					 // Both types must be in the same assembly; a later match replaces an earlier
					 // one.
					 Type sea = assembly.GetType ( "NaturalOcean.Sea" , false ) , spray = assembly.GetType ( "NaturalOcean.Spray" , false ) ;
					 if ( sea == null || spray == null )
						continue ;
					 splash = spray.GetMethod ( "Splash" , BindingFlags.Public | BindingFlags.Static , null , new Type [ ] { typeof ( Vector3 ) , typeof ( Vector3 ) , typeof ( float ) , typeof ( float ) } , null ) ;
					 struck = spray.GetMethod ( "Struck" , BindingFlags.Public | BindingFlags.Static , null , new Type [ ] { typeof ( CelestialBody ) , typeof ( Vector3d ) , typeof ( float ) , typeof ( float ) , typeof ( Vector3 ) , typeof ( float ) } , null ) ;
					 spout = spray.GetMethod ( "Spout" , BindingFlags.Public | BindingFlags.Static , null , new Type [ ] { typeof ( Vector3 ) , typeof ( Vector3 ) , typeof ( Vector3 ) , typeof ( float ) , typeof ( float ) } , null ) ;
					 drawn = sea.GetProperty ( "Drawn" , BindingFlags.Public | BindingFlags.Static ) ;
					 waterAt = sea.GetMethod ( "WaterAt" , BindingFlags.Public | BindingFlags.Static , null , new Type [ ] { typeof ( Vector3d ) , typeof ( Vector3 ).MakeByRefType ( ) } , null ) ;
					 spotOf = sea.GetMethod ( "SpotOf" , BindingFlags.Public | BindingFlags.Static , null , new Type [ ] { typeof ( Vector3d ) , typeof ( Vector2d ).MakeByRefType ( ) } , null ) ;
					 Type foam = assembly.GetType ( "NaturalOcean.Foam" , false ) ;
					 mark = foam != null ? foam.GetMethod ( "Mark" , BindingFlags.Public | BindingFlags.Static , null , new Type [ ] { typeof ( Vector2d ) , typeof ( float ) , typeof ( float ) } , null ) : null ;
				  }
				Why = splash == null
						 ? "no Natural Ocean (or not one this knows): the game's own splashes"
						 : struck == null || drawn == null ? "a Natural Ocean this does not know all of: the game's own splashes" : "" ;
			 }

		  // Put ours in place when wanted, and BD's back when not.
		  internal static void Keep ( bool want )
			 {
				if ( want && ! taken )
				  Take ( ) ;
				else if ( ! want && taken )
				  PutBack ( ) ;
			 }

		  static void Take ( )
			 {
				LookForSea ( ) ;

				// These three are needed to take over; spout and WaterAt are used only when found.
				if ( splash == null || struck == null || drawn == null )
				  return ;
				if ( monger == null )
				  monger = UnityEngine.Object.FindObjectOfType < FXMonger > ( ) ;
				if ( monger == null || monger.splashes == null || monger.splashes.Length == 0 )
				  return ;
				stock = monger.splashes ;
				// Copies are made once and kept. They are made again only when the stock count
				// changes or a copy has been destroyed; the copies made before are destroyed then.
				if ( ours == null || ours.Length != stock.Length || Array.IndexOf ( ours , null ) >= 0 )
				  {
					 if ( shelf == null )
						{
						   GameObject root = new GameObject ( "VolumetricArmory splashes" ) ;
						   // The inactive root keeps the copies still while shelved, and keeps
						   // them across scene loads.
						   root.SetActive ( false ) ;
						   UnityEngine.Object.DontDestroyOnLoad ( root ) ;
						   shelf = root.transform ;
						}
					 if ( ours != null )
						foreach ( GameObject old in ours )
						   if ( old != null )
							 UnityEngine.Object.Destroy ( old ) ;
					 ours = new GameObject [ stock.Length ] ;
					 for ( int i = 0 ; i < stock.Length ; i ++ )
						{
						   if ( stock [ i ] == null )
							 { for ( int j = 0 ; j < i ; j ++ )
								 UnityEngine.Object.Destroy ( ours [ j ] ) ;
							   ours = null ;
							   return ; }
						   GameObject copy = UnityEngine.Object.Instantiate ( stock [ i ] , shelf , false ) ;
						   copy.name = stock [ i ].name + " (Volumetric Armory)" ;
						   copy.AddComponent < SplashStandIn > ( ) ;
						   ours [ i ] = copy ;
						}
				  }
				// The monger gets a copy of the array, so writes into it never reach ours.
				monger.splashes = ( GameObject[] ) ours.Clone ( ) ;
				// Kept so PutBack can restore it.
				mongered = monger.splashMonger ;
				monger.splashMonger = false ;
				taken = true ;
			 }

		  internal static void PutBack ( )
			 {
				// Cleared even when not taken, so the next Take or SeaHere looks for Natural Ocean
				// afresh.
				looked = false ;
				if ( ! taken )
				  return ;
				taken = false ;
				if ( monger == null )
				  return ;
				if ( stock != null )
				  monger.splashes = stock ;
				monger.splashMonger = mongered ;
			 }

		  // True while ours are in place.
		  internal static bool Taken => taken ;

		  // With the gravity, the energy the splash's scale is measured against.
		  const float Threshold = 4000f ;
		  internal static float Shallowest = float.MaxValue ;

		  // A splash where the round reached the sea, its size from the round's energy: a whole blow from
		  // Natural Ocean for the heaviest, else a spout, or a crown where there is no spout.
		  internal static int Made ( Vector3 at , out bool loud )
			 {
				loud = false ;
				CelestialBody body = FlightGlobals.currentMainBody ;
				if ( ! taken || ! Bda.Here || body == null )
				  {
					 Stock ++ ;
					 return 0 ;
				  }
				if ( ! ( drawn.GetValue ( null , null ) is bool shown && shown ) )
				  {
					 Stock ++ ;
					 Last = "the game's own: no sea of Natural Ocean's drawn" ;
					 return 0 ;
				  }
				Vector3 up = FlightGlobals.getUpAxis ( body , at ) ;
				float now = Time.time ;
				// Returns 2 and makes nothing when a fresh explosion is already at the spot.
				// Otherwise it returns 1 for ours and 0 for the game's own.
				if ( Armory.Wanted ( Armory.Explosions ) && UnderExplosion ( at , up , now ) )
				  { Left ++ ;
					 return 2 ; }
				if ( ! Round ( at , up , out float mass , out float cal , out Vector3 going ) )
				  {
					 Stock ++ ;
					 Last = "the game's own: no round of BD Armory's there"
							  + ( nearest < float.MaxValue ? " (the nearest " + Mathf.Sqrt ( nearest ).ToString ( "F1" ) + " m off, of " + seenRounds + ")" : " (none looked at)" ) ;
					 return 0 ;
				  }
				float gee = ( float ) ( body.GeeASL * 9.80665 ) ;
				float speed = going.magnitude ;
				float energy = 0.5f * mass * speed * speed ;
				// Scale is (energy / (4000 × g))^0.25. A 0.1 kg round at 1000 m/s carries 50 kJ;
				// at g = 9.81 that gives 1.06.
				float scale = Mathf.Pow ( energy / ( Threshold * gee ) , 0.25f ) ;

				// Speed of 5 or more also keeps the division by speed below from being by zero.
				if ( energy >= Whole && speed >= 5 )
				  {
					 // The speed the sea takes it at, at most 40 times the scale; the mass is taken to
					 // carry the same energy at that speed.
					 float speedAt = Mathf.Min ( speed , 40f * scale ) ;
					 // The mass is given over 1000 and the velocity shortened to speedAt. For
					 // example, 10 kg at 600 m/s is 1.8 MJ at scale 2.6, so speedAt is 104 and the
					 // mass 0.333; at 104 m/s that 333 kg still carries 1.8 MJ.
					 struck.Invoke ( null , new object [ ] { body , ( Vector3d ) at , 2f * energy / ( speedAt * speedAt ) / 1000f , speedAt , going * ( speedAt / speed ) , 4f * cal / 1000f } ) ;
					 loud = true ;
					 Last = "whole blow: " + cal.ToString ( "F0" ) + " mm, " + mass.ToString ( "F2" ) + " kg at " + speed.ToString ( "F0" ) + " m/s, " + ( energy / 1e6f ).ToString ( "F1" ) + " MJ, crater " + scale.ToString ( "F1" ) + " m" ;
				  }
				else
				  {
					 Vector3 pit = at ;
					 // The centre put on the surface as Natural Ocean sees it.
					 if ( waterAt != null )
						{
						   var args = new object [ ] { ( Vector3d ) at , null } ;
						   // When WaterAt gives back a float, the point is moved along up by its
						   // difference from the altitude here.
						   if ( waterAt.Invoke ( null , args ) is float read )
							 pit = at + up * ( read - ( float ) FlightGlobals.getAltitudeAtPos ( ( Vector3d ) at , body ) ) ;
						}
					 if ( spout != null )
						{
						   // At scale 1.06 the spout is 2.8 m high and spreads to 0.37.
						   float height = Mathf.Clamp ( 2.6f * scale , 0.8f , 7 ) ;
						   float spreadTo = Mathf.Clamp ( 0.35f * scale , 0.15f , 1 ) ;
						   spout.Invoke ( null , new object [ ] { pit , up , going , height , spreadTo } ) ;
						   Last = "spout: " + cal.ToString ( "F0" ) + " mm, " + mass.ToString ( "F3" ) + " kg at " + speed.ToString ( "F0" ) + " m/s, " + ( energy / 1000f ).ToString ( "F0" ) + " kJ, " + height.ToString ( "F1" ) + " m high" ;
						}
					 else
						{
						   // A crown thrown up fast enough to reach its height.
						   float height = Mathf.Clamp ( 1.5f * scale , 0.6f , 6 ) ;
						   // The speed needed to rise to height against g. A height of 1.6 m at g
						   // = 9.81 needs about 5.6 m/s.
						   float speedUp = Mathf.Sqrt ( 2 * gee * height ) ;
						   splash.Invoke ( null , new object [ ] { pit , up , speedUp / 0.45f , Mathf.Clamp ( scale , 0.3f , 2.5f ) } ) ;
						   Last = "crown: " + cal.ToString ( "F0" ) + " mm, " + mass.ToString ( "F3" ) + " kg at " + speed.ToString ( "F0" ) + " m/s, " + ( energy / 1000f ).ToString ( "F0" ) + " kJ, " + height.ToString ( "F1" ) + " m high" ;
						}
				  }
				Ours ++ ;
				return 1 ;
			 }

		  // The component looked for on each pooled object, kept by the object's id; cleared past 20000.
		  static readonly Dictionary < int , Component > components = new Dictionary < int , Component > ( ) ;

		  static Component Of ( GameObject go , Type type )
			 {
				var key = go.GetInstanceID ( ) ;
				// A destroyed component compares as null, so it is looked up again. A null found
				// is stored too but is looked up again on the next call.
				if ( components.TryGetValue ( key , out Component c ) && c != null )
				  return c ;
				c = go.GetComponent ( type ) ;
				// The whole cache is dropped past 20000 entries to keep it bounded.
				if ( components.Count > 20000 )
				  components.Clear ( ) ;
				components [ key ] = c ;
				return c ;
			 }

		  // Whether one of BD's live explosions, begun within half a second, lies within 15 m of the point
		  // across the sea.
		  static bool UnderExplosion ( Vector3 at , Vector3 up , float now )
			 {
				if ( Bda.Explosion == null || Bda.ExplosionPools == null || Bda.ExplosionAt == null || Bda.ExplosionStart == null )
				  return false ;
				if ( ! ( Bda.ExplosionPools ( ) is System.Collections.IDictionary pools ) )
				  return false ;
				foreach ( object bucket in pools.Values )
				  {
					 var list = bucket != null ? Bda.PoolList ( bucket ) : null ;
					 if ( list == null )
						continue ;
					 for ( int i = 0 ; i < list.Count ; i ++ )
						{
						   GameObject go = list [ i ] ;
						   if ( go == null || ! go.activeInHierarchy )
							 continue ;
						   var explosion = Of ( go , Bda.Explosion ) ;
						   // Explosions begun more than 0.5 s ago are skipped.
						   if ( explosion == null || now - Bda.ExplosionStart ( explosion ) > 0.5f )
							 continue ;
						   Vector3 from = Bda.ExplosionAt ( explosion ) - at ;
						   // Height is taken out, so only distance across the sea counts.
						   if ( ( from - up * Vector3.Dot ( from , up ) ).sqrMagnitude < 15 * 15 )
							 return true ;
						}
				  }
				return false ;
			 }

		  // The round that reached the sea here: among BD's pooled bullets and rockets, the nearest within its
		  // reach of the point, an active one before any inactive one.
		  static bool Round ( Vector3 at , Vector3 up , out float mass , out float caliber , out Vector3 going )
			 {
				mass = caliber = 0 ;
				going = Vector3.zero ;
				nearest = float.MaxValue ;
				seenRounds = 0 ;
				float closest = float.MaxValue ;
				bool found = false , live = false ;

				if ( Bda.Bullet != null && Bda.BulletPool != null && Bda.BulletAt != null && Bda.BulletGoing != null && Bda.BulletMass != null )
				  {
					 var shells = Bda.BulletPool ( ) is object o && o != null ? Bda.PoolList ( o ) : null ;
					 if ( shells != null )
						for ( int i = 0 ; i < shells.Count ; i ++ )
						   Consider ( shells [ i ] , Bda.Bullet , Bda.BulletAt , Bda.BulletGoing , Bda.BulletMass , Bda.BulletCaliber , 1 , at , up , ref closest , ref found , ref live , ref mass , ref caliber , ref going ) ;
				  }
				if ( Bda.Rocket != null && Bda.RocketPools != null && Bda.RocketAt != null && Bda.RocketGoing != null && Bda.RocketMass != null )
				  {
					 var pools = Bda.RocketPools ( ) as System.Collections.IDictionary ;
					 if ( pools != null )
						{
						   foreach ( object bucket in pools.Values )
							  {
								 var shells = bucket != null ? Bda.PoolList ( bucket ) : null ;
								 if ( shells == null )
									continue ;
								 for ( int i = 0 ; i < shells.Count ; i ++ )
									Consider ( shells [ i ] , Bda.Rocket , Bda.RocketAt , Bda.RocketGoing , Bda.RocketMass , Bda.RocketCaliber , 1000 , at , up , ref closest , ref found , ref live , ref mass , ref caliber , ref going ) ;
							  }
						}
				  }
				// A round with no mass does not count as found.
				return found && mass > 0 ;
			 }

		  static void Consider ( GameObject go , Type type , Func < object , Vector3 > where , Func < object , Vector3 > moving , Func < object , float > weight , Func < object , float > bore , float toKg ,
								 Vector3 at , Vector3 up , ref float closest , ref bool found , ref bool live , ref float mass , ref float caliber , ref Vector3 going )
			 {
				if ( go == null )
				  return ;
				bool on = go.activeInHierarchy ;
				// Once an active round is found, inactive ones are passed over.
				if ( live && ! on )
				  return ;
				var shell = Of ( go , type ) ;
				if ( shell == null )
				  return ;
				Vector3 vel = moving ( shell ) ;
				// For example, an active round at 1000 m/s reaches 64 m; an inactive one always
				// reaches 4 m.
				float reach = ( on ? 4 + 0.06f * vel.magnitude : 4 ) ;
				// Within its reach of the point both across and along the up axis.
				Vector3 gap = where ( shell ) - at ;
				float along = Vector3.Dot ( gap , up ) ;
				float beside = ( gap - up * along ).sqrMagnitude ;
				seenRounds ++ ;
				// Every round looked at counts toward the report, even ones out of reach.
				if ( gap.sqrMagnitude < nearest )
				  nearest = gap.sqrMagnitude ;
				if ( beside > reach * reach || Mathf.Abs ( along ) > reach )
				  return ;
				float span = beside + along * along ;
				// The first active round found clears the inactive ones found before it.
				if ( on && ! live )
				  {
					 live = true ;
					 closest = float.MaxValue ;
				  }
				// On a tie the one found first is kept.
				if ( span >= closest )
				  return ;
				closest = span ;
				found = true ;
				mass = weight ( shell ) * toKg ;
				caliber = bore != null ? bore ( shell ) : 0 ;
				going = vel ;
			 }

		  // Said once only.
		  internal static void Failed ( Exception ex )
			 {
				if ( failedOnce )
				  return ;
				failedOnce = true ;
				Armory.Log ( "a splash failed: " + ex ) ;
			 }

		  // The body whose sea Natural Ocean is drawing, with all that is needed to mark foam on it; else null.
		  static CelestialBody SeaHere ( )
			 {
				LookForSea ( ) ;
				if ( mark == null || spotOf == null || drawn == null )
				  return null ;
				if ( ! ( drawn.GetValue ( null , null ) is bool shown && shown ) )
				  return null ;
				CelestialBody body = FlightGlobals.currentMainBody ;
				if ( body == null || ! body.ocean )
				  return null ;
				return body ;
			 }

		  // Foam on its way up: where, on which body, when it is due at the surface, how wide and how white.
		  struct Rising
			{
			   public Vector3d From ;
			   public CelestialBody Body ;
			   public float Due , Wide , White ;
			}

		  static readonly List < Rising > rising = new List < Rising > ( ) ;

		  internal static void Wake ( Vector3 at , float now )
			 {
				CelestialBody body = SeaHere ( ) ;
				if ( body == null )
				  return ;
				float deep = - ( float ) FlightGlobals.getAltitudeAtPos ( ( Vector3d ) at , body ) ;
				if ( deep <= 0 )
				  return ; // above the sea
				// Counted even when no foam is laid.
				Running ++ ;
				LastAt = at ;
				Shallowest = Mathf.Min ( Shallowest , deep ) ;
				Deepest = Mathf.Max ( Deepest , deep ) ;
				// At 1 m deep the foam is 0.6 white; at 12 m it is 0.09. Below about 13.2 m it
				// falls under 0.03 and none is laid.
				float white = 0.6f * Mathf.Clamp01 ( 1.15f - deep / 12 ) ;
				// At most 800 patches wait at once; further ones are not added.
				if ( white < 0.03f || rising.Count >= 800 )
				  return ;
				rising.Add ( new Rising
				   {
				      From = ( Vector3d ) at - body.position ,
				      Body = body ,
				      Due = now + Mathf.Clamp ( deep , 0.3f , 12 ) ,
				      Wide = 1.2f + 0.3f * deep ,
				      White = white
				   } ) ;
			 }

		  // Foam boiling up around a point under the water, spread wider as it ages.
		  internal static int Boil ( Vector3 at , float age , float now )
			 {
				CelestialBody body = SeaHere ( ) ;
				// Returns -1 with no sea, 0 above it and 1 under it.
				if ( body == null )
				  return - 1 ;
				float deep = - ( float ) FlightGlobals.getAltitudeAtPos ( ( Vector3d ) at , body ) ;
				if ( deep <= 0 )
				  return 0 ;
				Boiling ++ ;
				// About 14 patches a second.
				if ( UnityEngine.Random.value > 14 * Time.deltaTime || rising.Count >= 800 )
				  return 1 ;
				// The foam is too faint below about 72 m.
				float white = 0.35f * Mathf.Clamp01 ( 1.25f - deep / 60 ) ;
				if ( white < 0.03f )
				  return 1 ;
				// The spread widens to its cap of 12 at age 3.2.
				float spread = Mathf.Min ( 2 + 2.5f * age , 12 ) ;
				Vector3 up = FlightGlobals.getUpAxis ( body , at ) ;
				Vector3 tangent = Vector3.Cross ( up , body.transform.up ).normalized ;
				Vector3 binormal = Vector3.Cross ( tangent , up ) ;
				var sideways = UnityEngine.Random.insideUnitCircle * spread ;
				Vector3 ahead = at + tangent * sideways.x + binormal * sideways.y ;
				rising.Add ( new Rising
				   {
				      From = ( Vector3d ) ahead - body.position ,
				      Body = body ,
				      Due = now + Mathf.Clamp ( deep / 1.5f , 0.3f , 12 ) ,
				      Wide = 2 + 0.08f * deep ,
				      White = white
				   } ) ;
				return 1 ;
			 }

		  // The trail a shell leaves as it runs under the water.
		  internal static bool Trail ( Vector3 at , float now )
			 {
				CelestialBody body = SeaHere ( ) ;
				if ( body == null )
				  return false ;
				float deep = - ( float ) FlightGlobals.getAltitudeAtPos ( ( Vector3d ) at , body ) ;
				if ( deep <= 0 )
				  return false ;
				Trailing ++ ;
				// Too faint below about 8.4 m; about 15 patches a second otherwise.
				float white = 0.3f * Mathf.Clamp01 ( 1.15f - deep / 8 ) ;
				if ( white < 0.03f || UnityEngine.Random.value > 15 * Time.deltaTime || rising.Count >= 800 )
				  return true ;
				rising.Add ( new Rising
				   {
				      From = ( Vector3d ) at - body.position ,
				      Body = body ,
				      Due = now + Mathf.Clamp ( deep , 0.3f , 12 ) ,
				      Wide = 0.9f + 0.3f * deep ,
				      White = white
				   } ) ;
				return true ;
			 }

		  // Lays the foam that is due on the sea; what is due too far off, or on another body, is dropped.
		  internal static void Rise ( float now )
			 {
				if ( rising.Count == 0 )
				  return ;
				CelestialBody here = FlightGlobals.currentMainBody ;
				int kept = 0 ;
				for ( int i = 0 ; i < rising.Count ; i ++ )
				  {
					 Rising r = rising [ i ] ;
					 // Foam not yet due is kept only when due within 30 s. Due foam is kept on no
					 // account: it is laid when on this body, else dropped.
					 if ( r.Due > now && r.Due < now + 30 )
						rising [ kept ++ ] = r ;
					 else if ( r.Due <= now && r.Body == here && mark != null && spotOf != null )
						{
						   var placed = new object [ ] { r.Body.position + r.From , null } ;
						   // SpotOf fills the second argument with the spot on the sea.
						   if ( spotOf.Invoke ( null , placed ) is bool on && on && placed [ 1 ] is Vector2d placedHere )
							  {
								 mark.Invoke ( null , new object [ ] { placedHere , r.Wide , r.White } ) ;
								 if ( Laid == 0 )
									FirstLaid = r.From ;
								 LastLaid = r.From ;
								 LaidOn = r.Body ;
								 Laid ++ ;
							  }
						}
				  }
				// Kept entries were packed to the front in order, so the rest is cut off.
				rising.RemoveRange ( kept , rising.Count - kept ) ;
			 }

		  internal static void Forget ( )
			 {
				rising.Clear ( ) ;
			 }
		}
}
