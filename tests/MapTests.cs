/*
 * Exercises DataAbstractor's shared static state: map rules (rename, constant, ignore, post-copy
 * action), To for single objects and lists, deep and shallow copies including cyclic graphs,
 * copies with AllPropertiesMustBeMapped off, and proxy subclasses. The assembly attribute turns
 * off parallel test runs, because the tests register maps and change global flags that every test
 * sees. Each test uses its own entity and DTO classes, so maps declared in one test do not affect
 * another.
 */
using System;
using System.Collections.Generic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataAbstractor.Tests
{
    public class MapTests
    {
        public class RuleEntity
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        public class RuleDto
        {
            public int Id { get; set; }
            public int Total { get; set; }
            public string Label { get; set; }
            public string Kind { get; set; }
            public string Note { get; set; }
        }

        [Fact]
        public void RulesReachTheCopyAndBadExpressionsAreRejected()
        {
            // Traced with source Id 2 and Name "n": Label gets "n", Total gets 2, Kind gets
            // "fixed", and Note keeps "kept" because it is ignored. Id is first copied by name as
            // 2, then Run sets it to 2 × 10 = 20, which shows Run acts after the member copy.
            var map = DataAbstractor.Map<RuleDto, RuleEntity>()
                                    .From(d => d.Label).To(s => s.Name)
                                    .From(d => d.Total).To(s => s.Id)
                                    .From(d => d.Kind).Value("fixed")
                                    .Ignore(d => d.Note)
                                    .Run((d, s) => d.Id = s.Id * 10);

            var dto = new RuleDto { Note = "kept" }.DeepCopyFrom(new RuleEntity { Id = 2, Name = "n" });

            Assert.Equal("n", dto.Label);
            Assert.Equal(2, dto.Total);
            Assert.Equal("fixed", dto.Kind);
            Assert.Equal("kept", dto.Note);
            Assert.Equal(20, dto.Id);
            // A map that already has a Run action rejects a second one.
            Assert.Throws<MapException>(() => map.Run((d, s) => { }));
            // From needs a property of the destination; a constant expression is refused.
            Assert.Throws<ArgumentException>(() => map.From(d => "x"));
            // To refuses a method call as well as a chained member path such as Name.Length; only
            // a direct source property is accepted.
            Assert.Throws<ArgumentException>(() => map.From(d => d.Label).To(s => s.Name.Trim()));
            Assert.Throws<ArgumentException>(() => map.From(d => d.Label).To(s => s.Name.Length));
        }

        public class ConvertEntity
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        public class ConvertDto
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        [Fact]
        public void ToConvertsAnObjectOrAList()
        {
            var entity = new ConvertEntity { Id = 1, Name = "a" };

            // There is no declared map, but every member matches by name, so the conversion goes
            // ahead under the default strict setting.
            var dto = entity.To<ConvertDto>();
            var list = new[] { entity, new ConvertEntity { Id = 2 } }.To<List<ConvertDto>>();

            Assert.Equal("a", dto.Name);
            Assert.Equal(new[] { 1, 2 }, list.ConvertAll(i => i.Id));
            // Asking for a list from a single object gives null rather than an exception.
            Assert.Null(entity.To<List<ConvertDto>>());
            // A null source and a null target type each throw ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => DataAbstractor.To(typeof(ConvertDto), null, true));
            Assert.Throws<ArgumentNullException>(() => DataAbstractor.To(null, entity, true));
        }

        public class Line
        {
            public string Name { get; set; }
            public Order Order { get; set; }
        }

        public class LineDto
        {
            public string Title { get; set; }
        }

        public class Order
        {
            public Line Line { get; set; }
            public List<Line> Lines { get; set; }
            public List<string> Tags { get; set; }
            public int[] Codes { get; set; }
            public int Count { get; set; }
        }

        public class OrderDto
        {
            public LineDto Line { get; set; }
            public List<LineDto> Lines { get; set; }
            public List<string> Tags { get; set; }
            public int[] Codes { get; set; }
            public long? Count { get; set; }
        }

        [Fact]
        public void DeepCopyRebuildsNestedValuesAndShallowCopySharesThem()
        {
            // LineDto needs Title from Name. OrderDto only declares Line; Lines, Tags, Codes and
            // Count match by name, and Count goes from int 2 to long? 2.
            DataAbstractor.Map<LineDto, Line>().From(d => d.Title).To(s => s.Name);
            DataAbstractor.Map<OrderDto, Order>().From(d => d.Line).To(s => s.Line);
            var order = new Order { Line = new Line { Name = "a" }, Lines = new List<Line> { new Line { Name = "b" } }, Tags = new List<string> { "t" }, Codes = new[] { 7 }, Count = 2 };
            // These back references form cycles: order to Line to Order to order, and the same
            // through Lines[0].
            order.Line.Order = order;
            order.Lines[0].Order = order;

            var deep = new OrderDto().DeepCopyFrom(order);
            var shallow = new Order().ShallowCopyFrom(order);
            var shallowDto = new OrderDto().ShallowCopyFrom(order);
            // A same-type copy of a line in the cycle. The asserts below show that each source
            // object is copied once: the new line reappears as its new order's Lines[0], and the
            // new order's Line points back to that same new order.
            var line = order.Lines[0].To<Line>();

            Assert.Equal("a", deep.Line.Title);
            Assert.Equal("b", deep.Lines[0].Title);
            Assert.Equal(new[] { "t" }, deep.Tags);
            Assert.Equal(new[] { 7 }, deep.Codes);
            Assert.Equal(2L, deep.Count);
            // Same-type shallow copies keep the source's nested objects and lists.
            Assert.Same(order.Line, shallow.Line);
            Assert.Same(order.Lines, shallow.Lines);
            // A List<Line> cannot be stored in a List<LineDto>, so even the shallow copy builds
            // new LineDto items.
            Assert.Equal("b", shallowDto.Lines[0].Title);
            Assert.Same(line, line.Order.Lines[0]);
            Assert.Same(line.Order, line.Order.Line.Order);
            Assert.Throws<ArgumentNullException>(() => DataAbstractor.Copy(null, order, true));
        }

        public class Inner
        {
            public string Name { get; set; }
        }

        public class InnerDto
        {
            public string Name { get; set; }
        }

        public class PartialEntity
        {
            public int Id { get; set; }
            public Inner Inner { get; set; }
            public List<Inner> Items { get; set; }
        }

        public class PartialDto
        {
            public int Id { get; set; }
            public string Extra { get; set; }
            public InnerDto Inner { get; set; }
            public List<InnerDto> Items { get; set; }
        }

        [Fact]
        public void IncompleteMapsCopyOnlyWhenAllPropertiesMustBeMappedIsOff()
        {
            var entity = new PartialEntity { Id = 3, Inner = new Inner { Name = "i" }, Items = new List<Inner> { new Inner { Name = "j" } } };
            // Extra has no source member and PartialDto has no declared map, so the strict default
            // refuses the copy.
            Assert.Throws<MapException>(() => new PartialDto().DeepCopyFrom(entity));

            DataAbstractor.AllPropertiesMustBeMapped = false;
            try
            {
                var inner = new InnerDto();
                // With the flag off, the test expects Id to be copied and Items rebuilt from the
                // source. Extra stays "kept" and the existing Inner object stays in place.
                var dto = new PartialDto { Extra = "kept", Inner = inner }.DeepCopyFrom(entity);

                Assert.Equal(3, dto.Id);
                Assert.Equal("j", dto.Items[0].Name);
                Assert.Equal("kept", dto.Extra);
                Assert.Same(inner, dto.Inner);
            }
            finally
            {
                // Restores the strict default that the other tests rely on, since the flag is
                // static.
                DataAbstractor.AllPropertiesMustBeMapped = true;
            }

            // With Inner mapped explicitly and Extra ignored, the strict copy succeeds and fills
            // Inner from the source.
            DataAbstractor.Map<PartialDto, PartialEntity>().From(d => d.Inner).To(s => s.Inner).Ignore(d => d.Extra);
            Assert.Equal("i", new PartialDto().DeepCopyFrom(entity).Inner.Name);
        }

        public class ProxyDto
        {
            public string Label { get; set; }
        }

        [Fact]
        public void EntityFrameworkProxiesUseTheEntityMap()
        {
            DataAbstractor.Map<ProxyDto, ProxyEntity>().From(d => d.Label).To(s => s.Name);

            // The proxy subclass has no map of its own; the test expects the map declared for its
            // base type ProxyEntity to apply.
            var dto = new System.Data.Entity.DynamicProxies.ProxyEntity_1().To<ProxyDto>();

            Assert.Equal("proxied", dto.Label);
        }
    }

    public class ProxyEntity
    {
        public string Name { get; set; }
    }
}

namespace System.Data.Entity.DynamicProxies
{
    /// <summary>
    /// The namespace and derived type stand in for an Entity Framework dynamic proxy, which the
    /// mapper has to recognise as ProxyEntity.
    /// </summary>
    public class ProxyEntity_1 : DataAbstractor.Tests.ProxyEntity
    {
        public ProxyEntity_1()
        {
            Name = "proxied";
        }
    }
}
