<?xml version="1.0" encoding="utf-8"?>
<!-- Turns a search response of the cluster into the AML of a search result: one ResultItem per
     document, one Highlight per document with highlighted fields, one Facet per counted field.
     Index field names "ai_{kind}_{type}_{name}" are read back as the property name and its type. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" omit-xml-declaration="yes" />

  <xsl:template match="/response">
    <Result>
      <Item type="SearchResult">
        <total_count><xsl:value-of select="result/@numFound" /></total_count>
        <start><xsl:value-of select="result/@start" /></start>
        <Relationships>
          <xsl:apply-templates select="result/doc" />
          <xsl:apply-templates select="lst[@name='highlighting']/lst" />
          <xsl:apply-templates select="lst[@name='facet_counts']/lst[@name='facet_fields']/lst" />
        </Relationships>
      </Item>
    </Result>
  </xsl:template>

  <xsl:template match="doc">
    <Item type="ResultItem">
      <Relationships>
        <xsl:for-each select="*">
          <Item type="Property">
            <name><xsl:call-template name="property-name"><xsl:with-param name="field" select="@name" /></xsl:call-template></name>
            <value_type><xsl:call-template name="value-type"><xsl:with-param name="field" select="@name" /></xsl:call-template></value_type>
            <xsl:choose>
              <xsl:when test="self::arr">
                <Relationships>
                  <xsl:for-each select="*">
                    <Item type="Property"><value><xsl:value-of select="." /></value></Item>
                  </xsl:for-each>
                </Relationships>
              </xsl:when>
              <xsl:otherwise>
                <value><xsl:value-of select="." /></value>
              </xsl:otherwise>
            </xsl:choose>
          </Item>
        </xsl:for-each>
      </Relationships>
    </Item>
  </xsl:template>

  <xsl:template match="lst[@name='highlighting']/lst">
    <Item type="Highlight">
      <id><xsl:value-of select="@name" /></id>
      <Relationships>
        <xsl:for-each select="arr">
          <Item type="Property">
            <name><xsl:call-template name="property-name"><xsl:with-param name="field" select="@name" /></xsl:call-template></name>
            <Relationships>
              <xsl:for-each select="*">
                <Item type="Property"><value><xsl:value-of select="." /></value></Item>
              </xsl:for-each>
            </Relationships>
          </Item>
        </xsl:for-each>
      </Relationships>
    </Item>
  </xsl:template>

  <xsl:template match="lst[@name='facet_fields']/lst">
    <Item type="Facet">
      <name><xsl:call-template name="property-name"><xsl:with-param name="field" select="@name" /></xsl:call-template></name>
      <solr_name><xsl:value-of select="@name" /></solr_name>
      <Relationships>
        <xsl:for-each select="int">
          <Item type="Property">
            <name><xsl:value-of select="@name" /></name>
            <value><xsl:value-of select="." /></value>
            <value_type>int</value_type>
          </Item>
        </xsl:for-each>
      </Relationships>
    </Item>
  </xsl:template>

  <!-- "ai_d_s_state" gives "state"; a name without the "ai_" prefix is kept. -->
  <xsl:template name="property-name">
    <xsl:param name="field" />
    <xsl:choose>
      <xsl:when test="starts-with($field, 'ai_')">
        <xsl:value-of select="substring-after(substring-after(substring-after($field, '_'), '_'), '_')" />
      </xsl:when>
      <xsl:otherwise><xsl:value-of select="$field" /></xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <xsl:template name="value-type">
    <xsl:param name="field" />
    <xsl:variable name="code" select="substring-before(substring-after(substring-after($field, '_'), '_'), '_')" />
    <xsl:choose>
      <xsl:when test="not(starts-with($field, 'ai_'))">string</xsl:when>
      <xsl:when test="$code = 'i'">int</xsl:when>
      <xsl:when test="$code = 'f'">float</xsl:when>
      <xsl:when test="$code = 'dt'">date</xsl:when>
      <xsl:when test="$code = 'b'">boolean</xsl:when>
      <xsl:otherwise>string</xsl:otherwise>
    </xsl:choose>
  </xsl:template>
</xsl:stylesheet>
