/*
 * Finds template and content resources by name through an ordered list of resource loaders and
 * keeps them in a cache shared by every instance in the process. Initialize must run first. It
 * turns each configured loader name into a configuration subset, builds one CustomResourceLoader
 * per subset, reads the modification-check interval and creates the static cache once. GetResource
 * lowercases the name and looks in the cache. On a miss it loads through LoadResource, where the
 * first loader whose Process succeeds wins, and caches the result; on a hit it asks
 * RefreshResource to reload when stale. While the interval is positive, a lightweight companion
 * entry sits beside each cached resource, and a missing companion forces a reload.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Commons.Collections;
using NVelocity.Runtime;
using NVelocity.Runtime.Resource;
using NVelocity.Runtime.Resource.Loader;
using NVelocity.Exception;
using NVEngine.Custom;
using System.Threading;
using System.IO;

namespace NVEngine
{
    /// <summary>
    /// CustomResourceManagerImpl
    /// </summary>
    public class CustomResourceManagerImpl : IResourceManager
    {
        #region Fields

        /// <summary>
        /// Key added to each loader's configuration subset so the subset carries the name under
        /// which that loader was listed in the configuration.
        /// </summary>
        private const string RESOURCE_LOADER_IDENTIFIER = "_RESOURCE_LOADER_IDENTIFIER_";

        /// <summary>
        /// NVelocity.Runtime.Resource.Loader.ResourceLoader objects for 
        /// this application
        /// </summary>
        protected internal List<ResourceLoader> resourceLoaders = new List<ResourceLoader>(1);

        /// <summary>
        /// List configurations for resource loaders.  They are added 
        /// in the order specified.
        /// </summary>
        ArrayList sourceInitializerList = new ArrayList();
        /// <summary>
        /// Flag for logging initialization messages only once.
        /// </summary>
        private bool resourceLoaderInitializersActive;

        /// <summary>
        /// Tells the resource manager to reload the resource if it has
        /// been modified.  A value of '0' means don't check.
        /// </summary>
        private int modificationCheckInterval;

        /// <summary>
        /// Assigned in Initialize; GetResource, LoadResource and the warning and error logging all
        /// dereference it, so Initialize must be called before any of them.
        /// </summary>
        protected internal IRuntimeServices runtimeServices;

        #endregion

        #region ResourceLoader Management
        //---------------------------------------------------------------------
        // ResourceLoader Management
        //---------------------------------------------------------------------
        private void AssembleResourceLoaderInitializers()
        {
            // Once the flag is true, later calls add nothing, so sourceInitializerList is never
            // filled twice even if Initialize runs again on the same instance.
            if (this.resourceLoaderInitializersActive == false)
            {
                if (this.resourceLoaderInitializersActive == true)
                {
                    return;
                }
                // The names come back in the order they appear in the configuration, and that
                // order becomes the loader priority.
                ArrayList resourceLoaderNames = this.runtimeServices.Configuration.GetVector(RuntimeConstants.RESOURCE_LOADER);
                for (int i = 0; i < resourceLoaderNames.Count; i++)
                {
                    // Builds the prefix for one loader's settings: its configured name, a dot,
                    // then the RESOURCE_LOADER constant.
                    string loaderID = string.Format("{0}.{1}", resourceLoaderNames[i], RuntimeConstants.RESOURCE_LOADER);
                    ExtendedProperties loaderConfiguration = runtimeServices.Configuration.Subset(loaderID);
                    // A listed name with no matching settings is logged and skipped rather than
                    // failing, so it simply gets no loader.
                    if (loaderConfiguration == null)
                    {
                        runtimeServices.Warn(String.Format("ResourceManager : No configuration information for resource loader named '{0}'. Skipping.",
                                                resourceLoaderNames[i]));
                        continue;
                    }
                    // Tags the subset with its own name before it is queued.
                    loaderConfiguration.SetProperty(RESOURCE_LOADER_IDENTIFIER, resourceLoaderNames[i]);
                    this.sourceInitializerList.Add(loaderConfiguration);
                }
                this.resourceLoaderInitializersActive = true;
            }
        }

        #endregion

        #region IResourceManager Members

        #region Resource
        /// <summary>
        /// Returns a Resource with the content that is populated
        /// with the content read from the source.
        /// </summary>
        /// <param name="resourceName">
        /// Name of the content resource to retrieve.
        /// </param>
        /// <param name="resourceType">
        /// Type of resource. Currently Resource.TEMPLATE and Resource.CONTENT are the
        /// only recognized types by the system (@see NVelocity.Runtime.RuntimeConstants)
        /// </param>
        /// <returns>
        /// Resource with content filled in and ready to process.
        /// </returns>
        public Resource GetResource(string resourceName, ResourceType resourceType)
        {
            // Callers that give no encoding get ISO-8859-1.
            return GetResource(resourceName, resourceType, "ISO-8859-1");
        }

        /// <summary>
        /// Returns a Resource with the content that is populated
        /// with the content read from the source with the proper encoding applied.
        /// </summary>
        /// <param name="resourceName">Name of the content resource to retrieve</param>
        /// <param name="resourceType">Type of resource</param>
        /// <param name="encoding">Character encoding to use for the result</param>
        /// <returns></returns>
        public Resource GetResource(string resourceName, ResourceType resourceType, string encoding)
        {
            // Lowercasing makes lookups case-insensitive: "Index.vm" and "index.vm" share one
            // cache entry. It also means the cache keys used by Clear(string) must be lowercase to
            // match. A null name throws here.
            resourceName = resourceName.ToLower();

            /*
             *  Check to see if the resource was placed in the cache.
             *  
             *  When modification checking is on, the lightweight
             *  companion entry must be cached as well, otherwise
             *  the resource is loaded again.
             */
            Resource resource = globalCache.get(resourceName);
            Resource contentResource = null;

            // With an interval of 60, the companion key for "index.vm" is "index.vm_60". If the
            // main entry exists but its companion was dropped, for example by Clear(string) on the
            // main key only, the resource is treated as uncached and loaded again.
            if (this.modificationCheckInterval > 0 && null != resource)
            {
                contentResource = globalCache.get(resourceName + "_" + this.modificationCheckInterval);
                if (null == contentResource)
                {
                    resource = null;
                }
            }

            if (null == resource)
            {
                // it's new, so let's try to find it.

                try
                {

                    // LoadResource throws ResourceNotFoundException when no loader yields data, so
                    // resource is non-null past this line.
                    resource = LoadResource(resourceName,
                                            resourceType,
                                            encoding);

                    // some final cleanup.
                    if (resource.ResourceLoader.CachingOn)
                    {
                        // Nothing is cached unless the loader that produced the resource has
                        // caching on; otherwise every call takes this load path again.
                        globalCache.put(resourceName, resource);
                        if (this.modificationCheckInterval > 0)
                        {
                            // create a more lightweight object for the modification check
                            contentResource = new ContentResource();
                            // The companion copies only the interval and the load time, so
                            // RefreshResource can ask it whether a check is due without holding
                            // the full content twice.
                            contentResource.ModificationCheckInterval = this.modificationCheckInterval;
                            contentResource.LastModified = resource.LastModified;
                            globalCache.put(resourceName + "_" + this.modificationCheckInterval, contentResource);
                        }
                    }
                }
                catch (ResourceNotFoundException)
                {
                    runtimeServices.Error(String.Format("ResourceManager : unable to find resource '{0}' in any resource loader.", resourceName));
                    // Each catch logs and rethrows with a bare throw, so callers still get the
                    // original exception and stack trace.
                    throw;
                }
                catch (ParseErrorException pee)
                {
                    runtimeServices.Error(String.Format("ResourceManager.GetResource() parse exception: {0}", pee));
                    throw;
                }
                catch (Exception me)
                {
                    runtimeServices.Error(String.Format("ResourceManager.GetResource() exception new: {0}", me));
                    throw;
                }

                return resource;
            }

            else
            {
                // the resource was found in the cache

                try
                {
                    // check to see if the resource was modified
                    RefreshResource(resource, contentResource, encoding);
                }
                catch (ResourceNotFoundException)
                {
                    // something exceptional has happened with the reload
                    // so blow the cache away for this and try to find it
                    // brute-force style
                    globalCache.remove(resourceName);
                    if (this.modificationCheckInterval > 0)
                    {
                        globalCache.remove(resourceName + "_" + this.modificationCheckInterval);
                    }
                    // After both entries are removed, the recursive call misses the cache and goes
                    // through the load path. A second failure there is rethrown instead of
                    // retried, so this recursion goes at most one level deep.
                    return GetResource(resourceName, resourceType, encoding);
                }
                catch (ParseErrorException pee)
                {
                    runtimeServices.Error(String.Format("ResourceManager.GetResource() exception: {0}", pee));
                    throw;
                }
                catch (Exception me)
                {
                    runtimeServices.Error(String.Format("ResourceManager.GetResource() exception: {0}", me));
                    throw;
                }
            }

            // Reached only from the cache-hit branch, returning the cached object, possibly
            // reprocessed in place by RefreshResource.
            return resource;
        }

        #endregion

        /// <summary>
        /// Initializes the resource manager: creates one custom resource loader
        /// for each configured loader and sets up the global cache.
        /// </summary>
        /// <param name="rs"></param>
        public void Initialize(IRuntimeServices rs)
        {
            // Stored before anything else because AssembleResourceLoaderInitializers reads the
            // configuration through it.
            this.runtimeServices = rs;

            this.runtimeServices.Info(String.Format("Default ResourceManager initializing. ({0})", GetType()));

            this.AssembleResourceLoaderInitializers();

            for (int i = 0; i < this.sourceInitializerList.Count; i++)
            {
                ExtendedProperties configuration = (ExtendedProperties)this.sourceInitializerList[i];

                // remove mct for debug
                if (!NVEngine.NVTempHelp.IsDevelopment())
                {
                    // Read from every loader's subset; the last subset that sets it wins, and a
                    // non-numeric value makes Int32.Parse throw. When IsDevelopment returns true
                    // the field stays 0, so no companion entries are created.
                    object mci = configuration["modificationCheckInterval"];
                    if (mci != null)
                        this.modificationCheckInterval = Int32.Parse(mci.ToString());
                }

                // Every configuration gets a CustomResourceLoader instance, whatever the subset
                // says.
                ResourceLoader resourceLoader = new CustomResourceLoader();

                // CommonInit runs before Init, giving the loader the runtime services and shared
                // settings before its own setup.
                resourceLoader.CommonInit(this.runtimeServices, configuration);
                resourceLoader.Init(configuration);
                this.resourceLoaders.Add(resourceLoader);
            }

            // The cache is static, so the first instance to initialize creates it and later
            // instances reuse it along with its contents. Creation happens under Lock, the same
            // object the Clear methods take.
            if (null == globalCache)
            {
                Monitor.Enter(Lock);
                try
                {
                    globalCache = new ResourceCacheImpl();
                    globalCache.initialize(this.runtimeServices);
                }
                finally
                {
                    Monitor.Exit(Lock);
                }
            }
        }

        #endregion

        /// <summary>
        /// Get the name of the
        /// ResourceLoader that located resourceName
        /// @param resourceName
        /// @return name of ResourceLoader or null if no ResourceLoader found resource
        /// </summary>
        public string GetLoaderNameForResource(string resourceName)
        {
            // Returns the type name of the first loader that opens a non-null stream. Because
            // every loader here is a CustomResourceLoader, any hit gives the same string, and null
            // means no loader found the name. The name is not lowercased here, unlike in
            // GetResource.
            for (int i = 0; i < resourceLoaders.Count; i++)
            {
                ResourceLoader resourceLoader = this.resourceLoaders[i];
                Stream stream = null;

                try
                {
                    stream = resourceLoader.GetResourceStream(resourceName);

                    // if we get here without an exception, return the class
                    if (stream != null)
                    {
                        return resourceLoader.GetType().ToString();
                    } 
                }

                catch (ResourceNotFoundException)
                {
                    // just move down the list
                }

                finally
                {
                    // The stream is opened only to test existence, so it is always closed, whether
                    // or not it was found; an IOException on close is ignored.
                    if (stream != null)
                    {
                        try
                        {
                            stream.Close();
                        }
                        catch (System.IO.IOException)
                        {
                            /* noop */
                        }
                    }
                }
            }
            // found nothing
            return null;
        }

        /// <summary>
        /// Gets the Resource from the ResourceLoader
        /// and initialize with properties based on resource type.
        /// Uses the first ResourceLoader found, in the order specified
        /// in the configuration.
        /// </summary>
        protected internal Resource LoadResource(string resourceName,
            ResourceType resourceType,
            string encoding)
        {
            /*
             *  the current resource loader
             */
            ResourceLoader resourceLoader = null;

            /*
             *  this will be passed back out of the loader and fed in to
             *  each Resource's process() method.  This helps the Resource get 
             *  the correct info from the RL
             */
            long templateLastModified = 0;

            /*
             *  make the Resource using the static factory
             */
            Resource resource = ResourceFactory.GetResource(resourceName, resourceType);

            /*
             *  set few vitals
             */
            resource.RuntimeServices = runtimeServices;
            // Name and encoding are set before any loader runs, because Process reads them to
            // fetch and decode the content.
            resource.Name = resourceName;
            resource.Encoding = encoding;

            /*
             *  Now we have to try to find a matching Resource
             */
            for (int i = 0; i < resourceLoaders.Count; i++)
            {
                // Each loader is tried in list order. The resource is pointed at the current
                // loader first, so Process reads through it.
                resourceLoader = this.resourceLoaders[i];

                resource.ResourceLoader = resourceLoader;
                try
                {
                    // A true result stops the search. A false result or ResourceNotFoundException
                    // moves on to the next loader.
                    if (resource.Process())
                    {
                        // The loader's timestamp is captured only for the loader that succeeded.
                        templateLastModified = resourceLoader.GetLastModified(resource);
                        break;
                    }
                }
                catch (ResourceNotFoundException)
                {
                }
            }

            /*
             *  if this isn't good, we shouldn't keep it
             */
            if (null == resource.Data)
            {
                // If no loader filled in Data, including when the loader list is empty, the name
                // is reported as not found. GetResource logs this and rethrows.
                throw new ResourceNotFoundException(
                    string.Format("Unable to find resource '{0}'", resourceName));
            }

            /*
             *  set the modification information for the resource
             */
            resource.LastModified = templateLastModified;
            // resourceLoader is still the loader that broke out of the loop. Its interval, not the
            // manager's, is copied onto the resource.
            resource.ModificationCheckInterval = resourceLoader.ModificationCheckInterval;

            /*
             *  some final cleanup.
             */
            resource.Touch();

            // The resource comes back already processed and touched, with its ResourceLoader set
            // to the loader that supplied it, which GetResource then checks for CachingOn.
            return resource;
        }

        #region Global Cache Access
        // ------------------------------------------------------------------------
        //
        // GLOBAL CACHE ACCESS
        //
        // Since this is pretty much a singleton - all state info has historically
        // been fully static, best to make global cache access static, so it scales
        // properly 
        //
        // ------------------------------------------------------------------------

        /// <summary>
        /// The instance of the global cache being used.
        /// </summary>

        protected internal static ResourceCacheImpl globalCache = null;
        /// <summary>
        /// Only Initialize's cache creation and the two Clear methods take this lock; GetResource
        /// and RefreshResource use the cache without it.
        /// </summary>
        private static object Lock = new object();

        /// <summary>
        /// Remove one entry from the cache.
        /// </summary>
        public static void Clear(string key)
        {
            // Removes only the exact key given. Keys are lowercase, and clearing "index.vm" leaves
            // "index.vm_60"; the next GetResource then misses and reloads, writing both entries
            // again.
            Monitor.Enter(Lock);
            try
            {
                if (null != globalCache)
                {
                    object value = globalCache.get(key);
                    if (null != value)
                    {
                        globalCache.remove(key);
                    }
                }
            }
            finally
            {
                Monitor.Exit(Lock);
            }
        }

        /// <summary>
        /// Clear the whole cache.
        /// </summary>
        public static void Clear()
        {
            Monitor.Enter(Lock);
            try
            {
                if (null != globalCache)
                {
                    // Every key is removed, companion entries included, so the next request for
                    // any name reloads it through LoadResource.
                    System.Collections.IEnumerator iter = globalCache.enumerateKeys();
                    while (iter.MoveNext())
                    {
                        string key = iter.Current.ToString();
                        globalCache.remove(key);
                    }
                }
            }
            finally
            {
                Monitor.Exit(Lock);
            }
        }
        #endregion Global Cache Access

        /// <summary>
        /// refresh the cached resource if
        /// it has been modified.  
        /// </summary>
        protected internal void RefreshResource(Resource resource, Resource contentResource, string encoding)
        {
            // Companion checks apply only while the interval is positive and GetResource found a
            // companion entry.
            bool checkForModification = (this.modificationCheckInterval > 0 && null != contentResource);

            /*
             *  See if it's time to check for
             *  a modification.  First check normal resource, then
             *  content resource if we are doing that
             */
            bool requiresChecking = resource.RequiresChecking();

            // The companion is consulted only when the main resource says no check is due yet, so
            // either one being due triggers a check.
            if (!requiresChecking && checkForModification)
            {
                requiresChecking = contentResource.RequiresChecking();
            }

            if (requiresChecking)
            {
                // touch the files so they stay in the cache
                // the normal Resource will check for reloadability.
                resource.Touch();

                // Touch comes first, keeping the entry fresh even when the source is unchanged.
                if (resource.IsSourceModified())
                {
                    // The timestamp is read before Process reloads the content, so the stored time
                    // matches the source version seen at this check.
                    long modLastModified = resource.ResourceLoader.GetLastModified(resource);
                    resource.Process();
                    resource.LastModified = modLastModified;
                }

                if (checkForModification)
                {
                    contentResource.Touch();
                    // Copying the time keeps the companion in step with the main resource after a
                    // reload, and after a check that found no change.
                    contentResource.LastModified = resource.LastModified;
                }
            }
        }

    }
}
